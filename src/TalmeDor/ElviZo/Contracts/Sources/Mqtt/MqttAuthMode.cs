/*
 * Lists the ways an MQTT source can authenticate to its broker.
 */
namespace ElviZo.Contracts.Sources.Mqtt;

public enum MqttAuthMode
{
    Anonymous,
    UsernamePassword,
    ClientCertificate
}
