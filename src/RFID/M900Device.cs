using System;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Windows;
using IDTEST500.Util;

namespace IDTEST500.RFID
{
    class M900Device
    {
        SerialPort serialport;

        public M900Device(string portName, int baudRate)
        {
            // The port runs at the given baud rate with 8 data bits, no parity and one stop bit.
            serialport = new SerialPort(portName, baudRate, Parity.None, 8, StopBits.One);
            // After 5000 ms without data, Read throws, and Receive turns that into its "-1"
            // result.
            serialport.ReadTimeout = 5000;
        }

        //
        // Summary:
        //     send string after converting to hex
        //
        // Parameters:
        //   message:  M900Commands hexstring
        //
        // Returns:
        //     the IsSuccess of this function.
        public bool Send(String message)
        {
            // "50 00" becomes "5000" and then the bytes 0x50 0x00. A non-hex digit makes
            // Convert.ToByte throw. The port must already be open.
            byte[] command = HexToByte(message.Replace(" ", ""));            
            serialport.Write(command, 0, command.Length);
            return true;
        }

        //waits for up to 5 seconds for incoming data
        public bool waitForResponse()
        {
            bool response = false;

            // The handler runs on a serial port worker thread and only sets the flag that the
            // polling loop below reads. It is removed again before returning.
            SerialDataReceivedEventHandler handler = delegate
            {
                response = true;
            };
            serialport.DataReceived += handler;
            
            // Checks 100 times at 50 ms intervals, which gives up after about 5 seconds.
            for (int i = 0; i < 100; i++)
            {
                if (response) break;
                System.Threading.Thread.Sleep(50);
            }

            serialport.DataReceived -= handler;
            return response;
        }

        //
        // Summary:
        //     receive command response and convert byte array to hexstring
        // 
        // Returns:
        //     response
        public string Receive()
        {
            byte[] buffer = new byte[1024];

            int read = 0;
            try
            {
                // Returns only the bytes available at that moment, at most 1024, so one reply can
                // arrive across several calls.
                read = serialport.Read(buffer, 0, buffer.Length);
            }
            catch (Exception)
            {
                // The port is left closed here, so Open must be called before sending again.
                serialport.Close();                
                MessageBox.Show("Serialport reading failed. Make sure the right port is selected and the device is plugged in.", "Serialport reading failed", MessageBoxButton.OK, MessageBoxImage.Information);

                return "-1";
            }

            //convert buffer to "full" array
            byte[] responseBytes = new byte[read];

            // Trims the buffer to the bytes actually read. With zero bytes read, the result is an
            // empty string.
            Array.Copy(buffer, 0, responseBytes, 0, read);
            
            return BytesToHexString(responseBytes);
        }



        public bool IsOpen()
        {
            return serialport.IsOpen;
        }

        //
        // Summary:
        //     close port
        public bool Close()
        {
            serialport.Close();
            return true;
        }

        //
        // Summary:
        //     open port
        public bool Open()
        {
            serialport.Open();
            return true;
        }

        //
        // Summary:
        //     convert hex string to byte array
        //
        // Parameters:
        //   hex:  hexstring
        //
        // Returns:
        //     byte array
        private byte[] HexToByte(string hex)
        {
            // Odd trailing digits are not expected, because every command uses whole byte pairs.
            byte[] returnBytes = new byte[hex.Length / 2];
            for (int i = 0; i < hex.Length; i += 2)
                returnBytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
            return returnBytes;
        }

        //
        // Summary:
        //     convert byte array to hex string
        //
        // Parameters:
        //   bytes:  byte array
        //
        // Returns:
        //     hex string
        private string BytesToHexString(byte[] bytes)
        {
            var hex = new StringBuilder();
            for (int i = 0; i < bytes.Length; i++)
            {
                // Uppercase with no separators, so the byte 0x0A becomes "0A" and a reply of 0x50
                // 0x00 becomes "5000".
                hex.Append(bytes[i].ToString("X2"));
            }
            return hex.ToString();
        }
    }
}
