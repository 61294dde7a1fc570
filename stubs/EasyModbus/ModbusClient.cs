// Stand-in for the EasyModbus library (not served): the ModbusClient members the Modbus part
// calls, doing real Modbus TCP (MBAP framing, function codes 1-6). I/O errors and exception
// replies throw.
using System.Net.Sockets;

namespace EasyModbus;

public class ModbusClient(string ipAddress, int port)
{
    private TcpClient? _tcp;
    private NetworkStream? _stream;
    private ushort _transactionId;

    /// <summary>Connect, read and write timeout in milliseconds.</summary>
    public int ConnectionTimeout { get; set; } = 1000;
    public byte UnitIdentifier { get; set; } = 1;

    public void Connect()
    {
        Disconnect();
        _tcp = new TcpClient();
        if (!_tcp.ConnectAsync(ipAddress, port).Wait(ConnectionTimeout))
        {
            _tcp.Dispose();
            throw new TimeoutException($"Connection to {ipAddress}:{port} timed out.");
        }
        _stream = _tcp.GetStream();
        _stream.ReadTimeout = _stream.WriteTimeout = ConnectionTimeout;
    }

    public void Disconnect()
    {
        _stream?.Dispose();
        _tcp?.Dispose();
        (_stream, _tcp) = (null, null);
    }

    public bool[] ReadCoils(int startingAddress, int quantity) => ReadBits(1, startingAddress, quantity);
    public bool[] ReadDiscreteInputs(int startingAddress, int quantity) => ReadBits(2, startingAddress, quantity);
    public int[] ReadHoldingRegisters(int startingAddress, int quantity) => ReadRegisters(3, startingAddress, quantity);
    public int[] ReadInputRegisters(int startingAddress, int quantity) => ReadRegisters(4, startingAddress, quantity);
    public void WriteSingleCoil(int startingAddress, bool value) => Send(5, startingAddress, value ? 0xFF00 : 0x0000);
    public void WriteSingleRegister(int startingAddress, int value) => Send(6, startingAddress, value);

    private bool[] ReadBits(byte function, int start, int quantity)
    {
        var pdu = Send(function, start, quantity);
        return Enumerable.Range(0, quantity).Select(i => (pdu[2 + i / 8] & (1 << (i % 8))) != 0).ToArray();
    }

    /// <summary>Registers are read as signed 16-bit values.</summary>
    private int[] ReadRegisters(byte function, int start, int quantity)
    {
        var pdu = Send(function, start, quantity);
        return Enumerable.Range(0, quantity).Select(i => (int)(short)((pdu[2 + 2 * i] << 8) | pdu[3 + 2 * i])).ToArray();
    }

    /// <summary>Sends one request (function, address, quantity or value) and returns the reply's PDU.</summary>
    private byte[] Send(byte function, int address, int value)
    {
        var stream = _stream ?? throw new InvalidOperationException("Not connected.");
        var id = ++_transactionId;
        byte[] request = [(byte)(id >> 8), (byte)id, 0, 0, 0, 6, UnitIdentifier, function, (byte)(address >> 8), (byte)address, (byte)(value >> 8), (byte)value];
        stream.Write(request);

        var header = new byte[7];
        stream.ReadExactly(header);
        var pdu = new byte[((header[4] << 8) | header[5]) - 1];
        stream.ReadExactly(pdu);
        if (((header[0] << 8) | header[1]) != id) throw new IOException("Modbus reply does not match the request.");
        // EasyModbus throws its own exception types for Modbus exception replies, such as
        // FunctionCodeNotSupportedException, whereas this stub throws IOException for every
        // exception code.
        if (pdu[0] == (function | 0x80)) throw new IOException($"Modbus exception {pdu[1]} for function {function}.");
        return pdu;
    }
}
