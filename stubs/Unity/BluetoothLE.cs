// Stands in for a Bluetooth LE radio plugin: "finds" the peripherals named in BLE_DEVICES (name=host:port,...) and carries their bytes over TCP.
using System;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

public class BluetoothLE
{
    TcpClient client;

    // Reports each peripheral in BLE_DEVICES to found while the scan runs, then calls done after about 2 s.
    public static void Scan(Action<string> found, Action done)
    {
        new Thread(() =>
        {
            foreach (string entry in Peripherals())
            {
                Thread.Sleep(200);
                found(entry.Split('=')[0]);
            }
            Thread.Sleep(1800);
            done();
        }) { IsBackground = true }.Start();
    }

    // Connects to the named peripheral; state(true) once connected, state(false) when the link fails or ends.
    // received runs on the link's thread with each chunk of bytes.
    public static BluetoothLE Connect(string name, Action<bool> state, Action<byte[]> received)
    {
        BluetoothLE device = new BluetoothLE { client = new TcpClient() };
        new Thread(() =>
        {
            try
            {
                string address = Array.Find(Peripherals(), e => e.Split('=')[0] == name).Split('=')[1];
                int colon = address.LastIndexOf(':');
                device.client.Connect(address.Substring(0, colon), int.Parse(address.Substring(colon + 1)));
                NetworkStream stream = device.client.GetStream();
                byte[] buffer = new byte[255];
                state(true);
                int count;
                while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                    received(buffer.AsSpan(0, count).ToArray());
            }
            catch (Exception e)
            {
                Debug.Log("Bluetooth LE " + name + ": " + e.Message);
            }
            state(false);
        }) { IsBackground = true }.Start();
        return device;
    }

    public void Write(byte[] data, int length)
    {
        client.GetStream().Write(data, 0, length);
    }

    public void Disconnect()
    {
        client.Close();
    }

    static string[] Peripherals()
    {
        return (Environment.GetEnvironmentVariable("BLE_DEVICES") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries);
    }
}
