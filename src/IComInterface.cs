using System.Collections.Generic;

// The link to the kit, implemented by SerialInterface, TCPInterface and BLEInterface. Received
// bytes collect until Read or ReadString drains them.
public interface IComInterface
{
    // Callbacks: null clears, any other method is added
    void SetOnDataCallback(System.Action method);
    void SetOnWriteCallback(System.Action method);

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
    bool IsWriteRequest();
    byte[] Read();
    string ReadString();
    void OnDataReceived(byte[] bytes);

    // Send
    void SendData(byte[] data, int length);
    void SendData(byte[] data);
    void SendString(string value);
    void SendByte(byte value);
}
