/*
 * A UserControl that builds its visual tree from compiled XAML and keeps trying when the normal
 * route fails. The constructor calls the generated InitializeComponent. If that throws,
 * LoadComponentFallback tries two more routes in order. It first loads a relative component URI
 * built from the runtime assembly name. If that fails, it scans the assembly's embedded
 * .g.resources for the view's BAML and reads it into an element tree.
 */
using System;
using System.IO;
using System.Resources;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace Norrelio.Plugin.ImageProcessors.Frontend
{
    public partial class ImageProcessorsSourceEditorView : UserControl
    {
        public ImageProcessorsSourceEditorView()
        {
            try
            {
                InitializeComponent();
            }
            catch (Exception)
            {
                // Fallback: manually load BAML content from embedded .g.resources
                LoadComponentFallback();
            }
        }

        private void LoadComponentFallback()
        {
            // Strategy 1: Try WPF resource URI
            var assembly = typeof(ImageProcessorsSourceEditorView).Assembly;
            // When the runtime assembly name is null, this literal name is used for both the
            // component URI and the manifest resource name.
            var assemblyName = assembly.GetName().Name ?? "Norrelio.Plugin.ImageProcessors";

            try
            {
                var resourceUri = new Uri(
                    $"/{assemblyName};component/norrelio/plugin/imageprocessors/frontend/imageprocessorssourceeditorview.xaml",
                    UriKind.Relative);
                // On success the method returns at once; an exception here falls through to the
                // BAML scan.
                Application.LoadComponent(this, resourceUri);
                return;
            }
            catch
            {
                // Continue to fallback
            }

            // Strategy 2: Extract BAML directly from .g.resources manifest
            try
            {
                using var gResourcesStream = assembly.GetManifestResourceStream(
                    assemblyName + ".g.resources");

                // A missing .g.resources stream leaves the control with no content and raises no
                // error.
                if (gResourcesStream != null)
                {
                    using var resourceReader = new ResourceReader(gResourcesStream);
                    foreach (System.Collections.DictionaryEntry entry in resourceReader)
                    {
                        var key = entry.Key?.ToString() ?? "";

                        // The key is matched case-insensitively, and the break ends the scan at
                        // the first match even when its value is not a Stream.
                        if (key.Equals("norrelio/plugin/imageprocessors/frontend/imageprocessorssourceeditorview.baml", StringComparison.OrdinalIgnoreCase))
                        {
                            if (entry.Value is Stream bamlStream)
                            {
                                // Read BAML using Baml2006Reader — produces WPF element tree
                                using var bamlReader = new System.Windows.Baml2006.Baml2006Reader(bamlStream);
                                var loadedObject = XamlReader.Load(bamlReader);

                                // BAML root is UserControl — flatten by transplanting its Content
                                // into THIS UserControl to avoid "Content already set" crash
                                if (loadedObject is UserControl srcUc && srcUc.Content is UIElement srcContent)
                                {
                                    // A UIElement can have only one logical parent, so the content
                                    // is detached before it is reassigned to this control.
                                    srcUc.Content = null; // detach from the temporary UserControl
                                    base.Content = srcContent;
                                }
                                else if (loadedObject is UIElement root)
                                {
                                    // A root that is not a UIElement leaves Content unset.
                                    base.Content = root;
                                }
                            }
                            break;
                        }
                    }
                }
            }
            catch
            {
                // Last-resort fallback for unusual loading contexts.
            }
        }

    }
}
