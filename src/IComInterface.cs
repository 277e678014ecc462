using System.Collections.Generic;

// The link to the kit, implemented by SerialInterface, TCPInterface and BLEInterface. Received
// bytes collect until Read or ReadString drains them.
public interface IComInterface
{
    // Data callback: null clears, any other method is added
    void SetOnDataCallback(System.Action method);

    // Scan and device names
    void ScanDevices();
    bool IsActiveScan();
    List<string> GetDeviceNames();

    // Connection
    void ConnectDevice(string name);
    void Disconnect();
    bool IsDeviceConnected();

    // Read
    bool Available();
    byte[] Read();
    string ReadString();

    // Send
    void SendData(byte[] data, int length);
    void SendData(byte[] data);
    void SendString(string value);
    void SendByte(byte value);
}
