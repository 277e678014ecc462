/*
 * Builds and checks XMODEM-style blocks with a 16-bit CRC over 128 data bytes, keeping all its
 * state in static fields. Send packs one or more 133-byte blocks into a shared buffer and writes
 * them in one call. Receive checks one incoming block, ACKs or NAKs it, copies accepted data into
 * a 256-byte page two blocks at a time, and marks DONE on EOT. CRC always reads the static buffer
 * field, so both callers set that field first.
 */
using UnityEngine;

public class Xmodem : MonoBehaviour
{
    /// <summary>
    /// Receive sets IDLE after each block it handles and DONE after an EOT.
    /// </summary>
    public const int INIT = -1;
    public const int IDLE = 0;
    public const int RECV = 1;
    public const int DONE = 2;

    public const byte SOH = 0x01;
    public const byte SOH2 = 0x02;
    public const byte SOH4 = 0x03;
    public const byte SOH8 = 0x05;
    public const byte EOT = 0x04;
    public const byte ACK = 0x06;
    public const byte NAK = 0x15;
    public const byte BAD = 0;
    public const byte GOOD = 1;
    public const byte DUP = 2;
    public const byte END = 3;
    public const byte ERR = 4;
    public const byte OUT = 5;
    /// <summary>
    /// Block length: 3 header bytes, 128 data bytes and 2 CRC bytes; SIZE - 5 is the data length.
    /// </summary>
    public const byte SIZE = 133;
    public const string CRCSTR = "C";

    public static int state = INIT;
    public static int bank = 0;
    public static int readCnt = 0;
    public static byte[] cmdXmodem = new byte[1];
    public static int offset;
    public static int packet = BAD;
    public static int packet_number = 0;

    // Default size
    public static byte[] buffer_2x = new byte[266];

    // Support for 4x blocks on our FPGA
    public static byte[] buffer_4x = new byte[532];

    // Receive buffer
    public static byte[] page = new byte[256];
    /// <summary>
    /// The block that CRC reads: Send points it at one of the two send buffers, Receive at the
    /// incoming block.
    /// </summary>
    public static byte[] buffer;

    public static void SendC(IComInterface helper)
    {
        helper.SendString(CRCSTR);
        Debug.Log("Sending C");
    }

    public static void Send(IComInterface helper, byte[] data, byte mode, int count)
    {
        int offset = 0;
        int crc;
        // SOH4 selects the 532-byte buffer, room for 4 blocks; any other mode uses the 266-byte
        // one, room for 2. count must fit the chosen buffer, and data must hold count * 128 bytes.
        buffer = (mode != SOH4) ? buffer_2x : buffer_4x;

        for (int i = 0; i < count; i++)
        {
            // Block numbers start one past packet_number and wrap at 256, with the complement in
            // the next byte: packet_number 5 and count 2 give blocks 6 and 7 with complements 249
            // and 248. packet_number itself is left unchanged here.
            byte packetNum = (byte)((packet_number + i) & 0xFF);

            buffer[0 + offset] = mode;
            buffer[1 + offset] = (byte)(packetNum + 1);
            buffer[2 + offset] = (byte)(0xFF - (packetNum + 1));

            for (int j = 0; j < SIZE - 5; j++)
            {
                buffer[j + 3 + offset] = data[j + i * (SIZE - 5)]; // data packet fill -- 128(2^7) data packet size
            }

            crc = CRC(offset);

            buffer[SIZE - 2 + offset] = (byte)(crc >> 8);   // crc #1
            buffer[SIZE - 1 + offset] = (byte)crc;          // crc #2

            offset += SIZE; // 133 = SIZE
        }

        helper.SendData(buffer, count * SIZE); // count 1 = data packet size 133
    }

    public static void Receive(IComInterface helper, byte[] buffer)
    {
        packet = BAD;

        // GOOD - packet, DUP - crc, END - eot
        if (buffer[0] == SOH)
        {
            // A block numbered one past the last accepted block is new, and is taken only when its
            // complement and CRC match. A repeat of the last number is a retransmission: it is
            // ACKed but not stored again.
            if (buffer[1] == ((packet_number + 1) & 0xFF))
            {
                Xmodem.buffer = buffer;
                int crc = CRC(0);
                // Block 3, for example, needs complement 252, since 3 + 252 = 255.
                if (0xFF == buffer[1] + buffer[2] && buffer[SIZE - 2] == (byte)(crc >> 8) && buffer[SIZE - 1] == (byte)crc)
                {
                    packet_number++;
                    packet = GOOD;
                }
            }
            else if (buffer[1] == (packet_number & 0xFF))
            {
                packet = DUP;
            }
        }
        else if (buffer[0] == EOT)
        {
            packet = END;
        }

        switch (packet)
        {
            case GOOD:
                // bank alternates between 0 and 1, placing accepted blocks at page offsets 0 and
                // 128.
                offset = bank++ * (SIZE - 5);

                for (int i = 0; i <= SIZE - 6; i++)
                {
                    page[i + offset] = buffer[i + 3];
                }

                if (bank == 2)
                    bank = 0;

                break;
            case DUP:
                break;
            case END:
                break;
        }

        if (packet == GOOD || packet == DUP || packet == END)
        {
            cmdXmodem[0] = ACK;
            helper.SendData(cmdXmodem);
        }
        else
        {
            cmdXmodem[0] = NAK;
            helper.SendData(cmdXmodem);
        }

        state = IDLE;
        if (packet == END)
        {
            // An EOT after only the first block of a page fills the second half with 0xFF.
            if(bank == 1)
            {
                for(int i=0;i < SIZE - 5; i++)
                    page[i+SIZE-5] = 0xff;
            }
            bank = 0;
            state = DONE;
        }
    }

    private static int CRC(int idx)
    {
        byte i;
        int j = 3;
        int crc = 0;
        int size = SIZE - 5; // 128 bytes for SOH

        while (--size >= 0)
        {

            // CRC-16 with polynomial 0x1021, initial value 0, most significant bit first. Bits
            // above the lowest 16 are not masked off, but only the lowest 16 are written or
            // compared.
            crc = crc ^ (buffer[idx + j++] << 8);
            i = 8;
            do
            {
                if (0 < (crc & 0x8000))
                {
                    crc = (crc << 1) ^ 0x1021;
                }
                else
                {
                    crc = crc << 1;
                }
            } while (--i != 0);
        }

        return crc;
    }
}
