/*
 * Runs a hardware test from a WPF window. The constructor fills the port, station and baud-rate
 * choices, and the Start button sends a fixed sequence of command frames through an M900Device
 * opened on the chosen port. Each step sends a literal frame, waits sleepMs, reads the reply, and
 * writes both to Log.log and to the on-screen text through printLogOutput. A reply is accepted
 * only when its first two characters are "50": the Teststation branch aborts on the first rejected
 * reply, while the USB-Reader branch puts each group of steps in a loop that allows three
 * attempts. Each abort and each finished branch closes the device, and the result label starts red
 * and turns green only when a branch completes.
 */
using IDTEST500.Controls;
using IDTEST500.Util;
using System;
using System.IO.Ports;
using System.Text;
using System.Windows;
using System.Windows.Media;
using IDTEST500.RFID;
using System.Threading;

namespace IDTEST500
{
    /// <summary>
    /// Interaktionslogik für MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private bool applicationCreated = false;
        private bool fileCreated = false;
        /// <summary>
        /// Pause in milliseconds after opening the port and between each Send and its Receive. The
        /// Teststation path sleeps 14 times, so one successful run takes at least 14 × 3000 = 42000
        /// ms. The click handler calls Thread.Sleep on its own thread, so text appended to
        /// tBL_Output during a run is not drawn until the handler returns.
        /// </summary>
        private const int sleepMs = 3000;


        /// <summary>
        /// Fills the three combo boxes and picks a default in each. bTN_Start_Click reads these
        /// selections directly, so the item types and strings set here are what it expects.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            // GetPortNames lists the serial ports present when the window is built. The list is
            // read once here, so a port added later does not appear in this constructor's list.
            cMB_Port.ItemsSource = SerialPort.GetPortNames();
            // With no ports present nothing is selected, and cMB_Port.Text stays empty when Start
            // passes it to the device.
            if (cMB_Port.Items.Count > 0)
            {
                cMB_Port.SelectedIndex = 0;
            }
            // These two strings must match exactly the literals that bTN_Start_Click compares
            // against. Any other station value runs only the firmware and serial-number steps and
            // leaves the label red.
            cMB_Station.Items.Add("Teststation");
            cMB_Station.Items.Add("USB-Reader");
            if (cMB_Station.Items.Count > 0)
            {
                cMB_Station.SelectedIndex = 0;
            }
            // The rates are added as boxed ints. The start handler unboxes SelectedItem with an
            // (int) cast, so an item of another type, for example a string, would make that cast
            // throw.
            cMB_Baudrate.Items.Add(9600);
            cMB_Baudrate.Items.Add(14400);
            cMB_Baudrate.Items.Add(19200);
            cMB_Baudrate.Items.Add(28800);
            cMB_Baudrate.Items.Add(38400);
            cMB_Baudrate.Items.Add(57600);
            cMB_Baudrate.Items.Add(76800);
            cMB_Baudrate.Items.Add(115200);

            if (cMB_Baudrate.Items.Count > 0)
            {
                // Count - 1 selects the last item added, so the default rate is 115200.
                cMB_Baudrate.SelectedIndex = cMB_Baudrate.Items.Count-1;
            }
        }



        /// <summary>
        /// Creates a new Info instance and calls Show on each click, so repeated clicks open
        /// separate instances.
        /// </summary>
        private void bTN_Info_Click(object sender, RoutedEventArgs e)
        {
            var info = new Info();
            info.Show();
        }

        /// <summary>
        /// Runs the whole test synchronously. Firmware and serial-number requests come first for
        /// both stations, then the station selection picks one of two step sequences. The
        /// Teststation sequence stops at the first reply not starting with "50". The USB-Reader
        /// sequence retries grouped steps up to three times before it gives up. Every step logs the
        /// frame sent ("&gt;&gt;") and the reply received ("&lt;&lt;") both to Log.log and to the
        /// window.
        /// </summary>
        private void bTN_Start_Click(object sender, RoutedEventArgs e)
        {
            // Resets the label to red, so a run that aborts or throws leaves it red; only the two
            // branch endings paint it green.
            paintLabelSuccess(false);

            // The device is built from the port combo's Text, while the log lines below print
            // SelectedItem. The baud rate is unboxed from the selected item.
            var m900device = new M900Device(cMB_Port.Text, (int)cMB_Baudrate.SelectedItem);

            // Clears the previous run's output. Log.log still receives every line.
            tBL_Output.Text = "";
            Log.log("Start Test, COM-Port: " + cMB_Port.SelectedItem);
            printLogOutput("Start Test, COM-Port: " + cMB_Port.SelectedItem);

            Log.log("Opening port");
            printLogOutput("Opening port");
            // Both branches below log the same line. The sequence continues to the firmware
            // request whatever IsOpen reports.
            m900device.Open();
            if (!m900device.IsOpen())
            {
                Log.log("Port open: " + m900device.IsOpen().ToString());
                printLogOutput("Port open: " + m900device.IsOpen().ToString());
            }
            else
            {
                Log.log("Port open: " + m900device.IsOpen().ToString());
                printLogOutput("Port open: " + m900device.IsOpen().ToString());
            }
            // Waits once after opening, before the first frame is written.
            Thread.Sleep(sleepMs);
            // Frames are passed as space-separated hex text. Every frame here begins with 50, and
            // the step checks compare each reply's first two characters with the same "50".
            m900device.Send("50 00 00 04 54");
            Log.log(">> 50 00 00 04 54");
            printLogOutput(">> 50 00 00 04 54");
            Thread.Sleep(sleepMs);
            // Replies are handled as unspaced hex text, two characters per byte. The helpers below
            // and every Substring offset rely on that layout.
            String firmwareresponse = m900device.Receive();

            //Serialport reading failed
            if (firmwareresponse == "-1")
            {
                // This is the only reply compared with "-1". A "-1" reaching a later step fails
                // that step's "50" prefix check instead, because "-1".Substring(0, 2) is "-1".
                Log.log("Serialport reading failed");
                printLogOutput("Serialport reading failed");

                Log.log("Closing port");
                printLogOutput("Closing port");
                // Returns before any station branch runs, so the label keeps the red set at the
                // start.
                m900device.Close();
                if (!m900device.IsOpen())
                {
                    Log.log("Port open: " + m900device.IsOpen().ToString());
                    printLogOutput("Port open: " + m900device.IsOpen().ToString());
                }
                else
                {
                    Log.log("Port open: " + m900device.IsOpen().ToString());
                    printLogOutput("Port open: " + m900device.IsOpen().ToString());
                }
                return;
            }
            
            // AddWhitespaces splits the reply into two-character groups for display. An odd-length
            // reply makes its last Substring throw.
            Log.log("<< " + AddWhitespaces(firmwareresponse));
            printLogOutput("<< " + AddWhitespaces(firmwareresponse));
            
            // Characters 2 to 5 hold a four-digit hex length, counted in bytes, and the data
            // begins at character 8. For example "000A" gives 10, so the next line takes
            // Substring(8, 20), which is 10 bytes.
            int length = hexToInt(firmwareresponse.Substring(2, 4));
            // The firmware bytes are decoded as ASCII text. The serial number below is shown as
            // spaced hex instead.
            Log.log("Firmware-Version: " + hexToString(firmwareresponse.Substring(8, length * 2)));
            printLogOutput("Firmware-Version: " + hexToString(firmwareresponse.Substring(8, length * 2)));
            
            // This reply is not checked for "-1" or for the "50" prefix before it is parsed, so a
            // short reply throws in HexToInt or Substring.
            m900device.Send("50 00 00 05 55 ");
            Log.log(">> 50 00 00 05 55 ");
            printLogOutput(">> 50 00 00 05 55 ");
            Thread.Sleep(sleepMs);
            String serialnumberresponse = m900device.Receive();

            // Reads the same length field as hexToInt(Substring(2, 4)) above, through the offset
            // overload.
            int length2 = HexToInt(serialnumberresponse, 2, 4);
            Log.log("<< " + AddWhitespaces(serialnumberresponse));
            printLogOutput("<< " + AddWhitespaces(serialnumberresponse));
            // Uses the same layout as the firmware reply: the data starts at character 8 and spans
            // length2 × 2 characters.
            Log.log("Serial Number: " + AddWhitespaces(serialnumberresponse.Substring(8, length2 * 2)));
            printLogOutput("Serial Number: " + AddWhitespaces(serialnumberresponse.Substring(8, length2 * 2)));

            Log.log("Station: " + cMB_Station.SelectedItem);
            printLogOutput("Station: " + cMB_Station.SelectedItem);
            // The cast gives null when nothing is selected, and the comparison is then false. This
            // branch and the USB-Reader branch are separate if statements tested on the same
            // selection.
            if ((string)cMB_Station.SelectedItem == "Teststation")
            {

                // The Teststation sequence runs UID, RATS, add and select application, create,
                // write, read and delete file, select the base-level application, authenticate,
                // and delete the application. Each step has one attempt.
                Log.log("Start reading UID");
                printLogOutput("Start reading UID");

                // The same frame is written twice in a row, then one Receive reads whatever the
                // device has returned after both writes.
                m900device.Send("50 00 02 22 40 52 62");
                m900device.Send("50 00 02 22 40 52 62");
                Log.log(">> 50 00 02 22 40 52 62");
                printLogOutput(">> 50 00 02 22 40 52 62");
                Thread.Sleep(sleepMs);
                String uidresponseteststation = m900device.Receive();
                Log.log("<< " + AddWhitespaces(uidresponseteststation));
                printLogOutput("<< " + AddWhitespaces(uidresponseteststation));

                // This is the gate used by every Teststation step: the reply must start with "50".
                // A reply shorter than two characters makes Substring throw
                // ArgumentOutOfRangeException instead of reaching this abort path.
                if (uidresponseteststation.Substring(0, 2) != "50")
                {
                    // Abort pattern repeated after each step: log, close, log the IsOpen state
                    // (both branches print the same text), then return with the label still red.
                    Log.log("Test Abort.");
                    printLogOutput("Test Abort.");

                    Log.log("Closing port");
                    printLogOutput("Closing port");
                    m900device.Close();
                    if (!m900device.IsOpen())
                    {
                        Log.log("Port open: " + m900device.IsOpen().ToString());
                        printLogOutput("Port open: " + m900device.IsOpen().ToString());
                    }
                    else
                    {
                        Log.log("Port open: " + m900device.IsOpen().ToString());
                        printLogOutput("Port open: " + m900device.IsOpen().ToString());
                    }

                    return;
                }

                // In the UID reply the length sits in the single byte at characters 14 to 15, and
                // the UID bytes start at character 16. For example "04" gives 4, so the next line
                // takes Substring(16, 8) and shows four spaced bytes.
                int lengthteststation = HexToInt(uidresponseteststation, 14, 2);

                Log.log("UID: " + AddWhitespaces(uidresponseteststation.Substring(16, lengthteststation * 2)));
                printLogOutput("UID: " + AddWhitespaces(uidresponseteststation.Substring(16, lengthteststation * 2)));

                Log.log("Start RATS");
                printLogOutput("Start RATS");
                String ratsresponseteststation = "";
                // The RATS reply is logged and checked only for its prefix; none of its content is
                // parsed.
                m900device.Send("50 00 00 2A 7A");
                Log.log(">> 50 00 00 2A 7A");
                printLogOutput(">> 50 00 00 2A 7A");
                Thread.Sleep(sleepMs);
                ratsresponseteststation = m900device.Receive();
                Log.log("<< " + AddWhitespaces(ratsresponseteststation));
                printLogOutput("<< " + AddWhitespaces(ratsresponseteststation));

                if (ratsresponseteststation.Substring(0, 2) != "50")
                {
                    Log.log("Test Abort.");
                    printLogOutput("Test Abort.");

                    Log.log("Closing port");
                    printLogOutput("Closing port");
                    m900device.Close();
                    if (!m900device.IsOpen())
                    {
                        Log.log("Port open: " + m900device.IsOpen().ToString());
                        printLogOutput("Port open: " + m900device.IsOpen().ToString());
                    }
                    else
                    {
                        Log.log("Port open: " + m900device.IsOpen().ToString());
                        printLogOutput("Port open: " + m900device.IsOpen().ToString());
                    }

                    return;
                }
                //*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-
                //APP Krams
                //*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-

                String applicationresponse2 = "";
                Log.log("Start adding application");
                printLogOutput("Start adding application");
                // Frames are literal strings. The same literals appear again in the USB-Reader
                // branch, so editing a step's frame here does not change it there.
                m900device.Send("50 00 05 86 12 34 56 0E 01 AC");
                Log.log(">> 50 00 05 86 12 34 56 0E 01 AC");
                printLogOutput(">> 50 00 05 86 12 34 56 0E 01 AC");
                Thread.Sleep(sleepMs);
                applicationresponse2 = m900device.Receive();
                Log.log("<< " + AddWhitespaces(applicationresponse2));
                printLogOutput("<< " + AddWhitespaces(applicationresponse2));

                if (applicationresponse2.Substring(0, 2) != "50")
                {
                    Log.log("Test Abort.");
                    printLogOutput("Test Abort.");

                    Log.log("Closing port");
                    printLogOutput("Closing port");
                    m900device.Close();
                    if (!m900device.IsOpen())
                    {
                        Log.log("Port open: " + m900device.IsOpen().ToString());
                        printLogOutput("Port open: " + m900device.IsOpen().ToString());
                    }
                    else
                    {
                        Log.log("Port open: " + m900device.IsOpen().ToString());
                        printLogOutput("Port open: " + m900device.IsOpen().ToString());
                    }

                    return;
                }
                Log.log("Application added");
                printLogOutput("Application added");

                String applicationresponse3 = "";
                Log.log("Start selecting application");
                printLogOutput("Start selecting application");
                // Selection comes right after the add step. Both must pass before any file frame
                // is sent.
                m900device.Send("50 00 03 89 12 34 56 AA");
                Log.log(">> 50 00 03 89 12 34 56 AA");
                printLogOutput(">> 50 00 03 89 12 34 56 AA");
                Thread.Sleep(sleepMs);
                applicationresponse3 = m900device.Receive();
                Log.log("<< " + AddWhitespaces(applicationresponse3));
                printLogOutput("<< " + AddWhitespaces(applicationresponse3));

                if (applicationresponse3.Substring(0, 2) != "50")
                {
                    Log.log("Test Abort.");
                    printLogOutput("Test Abort.");

                    Log.log("Closing port");
                    printLogOutput("Closing port");
                    m900device.Close();
                    if (!m900device.IsOpen())
                    {
                        Log.log("Port open: " + m900device.IsOpen().ToString());
                        printLogOutput("Port open: " + m900device.IsOpen().ToString());
                    }
                    else
                    {
                        Log.log("Port open: " + m900device.IsOpen().ToString());
                        printLogOutput("Port open: " + m900device.IsOpen().ToString());
                    }

                    return;
                }

                Log.log("Application selected");
                printLogOutput("Application selected");
                //*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-
                //Start creating file
                //*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-

                Log.log("Start creating file");
                printLogOutput("Start creating file");
                String creatingfileresponseteststation = "";
                // Creates the file that the write, read and delete steps below work on.
                m900device.Send("50 00 06 8F 00 00 EE EE 40 00 99");
                Log.log(">> 50 00 06 8F 00 00 EE EE 40 00 99");
                printLogOutput(">> 50 00 06 8F 00 00 EE EE 40 00 99");
                Thread.Sleep(sleepMs);
                creatingfileresponseteststation = m900device.Receive();
                Log.log("<< " + AddWhitespaces(creatingfileresponseteststation));
                printLogOutput("<< " + AddWhitespaces(creatingfileresponseteststation));


                if (creatingfileresponseteststation.Substring(0, 2) != "50")
                {
                    Log.log("Test Abort.");
                    printLogOutput("Test Abort.");

                    Log.log("Closing port");
                    printLogOutput("Closing port");
                    m900device.Close();
                    if (!m900device.IsOpen())
                    {
                        Log.log("Port open: " + m900device.IsOpen().ToString());
                        printLogOutput("Port open: " + m900device.IsOpen().ToString());
                    }
                    else
                    {
                        Log.log("Port open: " + m900device.IsOpen().ToString());
                        printLogOutput("Port open: " + m900device.IsOpen().ToString());
                    }

                    return;
                }
                //*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-
                //Start writing file
                //*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-

                Log.log("Start writing file");
                printLogOutput("Start writing file");
                String writefileresponseteststation = "";
                // The write is judged only by the prefix of its reply.
                m900device.Send("50 00 0A 96 00 00 00 00 04 00 12 34 56 78 C0");
                Log.log(">> 50 00 0A 96 00 00 00 00 04 00 12 34 56 78 C0");
                printLogOutput(">> 50 00 0A 96 00 00 00 00 04 00 12 34 56 78 C0");
                Thread.Sleep(sleepMs);
                writefileresponseteststation = m900device.Receive();
                Log.log("<< " + AddWhitespaces(writefileresponseteststation));
                printLogOutput("<< " + AddWhitespaces(writefileresponseteststation));

                if (writefileresponseteststation.Substring(0, 2) != "50")
                {
                    Log.log("Test Abort.");
                    printLogOutput("Test Abort.");

                    Log.log("Closing port");
                    printLogOutput("Closing port");
                    m900device.Close();
                    if (!m900device.IsOpen())
                    {
                        Log.log("Port open: " + m900device.IsOpen().ToString());
                        printLogOutput("Port open: " + m900device.IsOpen().ToString());
                    }
                    else
                    {
                        Log.log("Port open: " + m900device.IsOpen().ToString());
                        printLogOutput("Port open: " + m900device.IsOpen().ToString());
                    }

                    return;
                }
                Log.log("File written");
                printLogOutput("File written");
                //*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-
                //Start reading file
                //*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-

                Log.log("Start reading file");
                printLogOutput("Start reading file");
                String readfileresponseteststation = "";
                // The read reply is logged but its data is not compared with the bytes written
                // above; only the "50" prefix decides the step.
                m900device.Send("50 00 06 95 00 00 00 00 04 00 C7");
                Log.log(">> 50 00 06 95 00 00 00 00 04 00 C7");
                printLogOutput(">> 50 00 06 95 00 00 00 00 04 00 C7");
                Thread.Sleep(sleepMs);
                readfileresponseteststation = m900device.Receive();
                Log.log("<< " + AddWhitespaces(readfileresponseteststation));
                printLogOutput("<< " + AddWhitespaces(readfileresponseteststation));

                if (readfileresponseteststation.Substring(0, 2) != "50")
                {
                    Log.log("Test Abort.");
                    printLogOutput("Test Abort.");

                    Log.log("Closing port");
                    printLogOutput("Closing port");
                    m900device.Close();
                    if (!m900device.IsOpen())
                    {
                        Log.log("Port open: " + m900device.IsOpen().ToString());
                        printLogOutput("Port open: " + m900device.IsOpen().ToString());
                    }
                    else
                    {
                        Log.log("Port open: " + m900device.IsOpen().ToString());
                        printLogOutput("Port open: " + m900device.IsOpen().ToString());
                    }

                    return;
                }
                Log.log("File read");
                printLogOutput("File read");
                //*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-
                //Start deleting file
                //*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-

                Log.log("Start deleting file");
                printLogOutput("Start deleting file");
                String deletefileresponseteststation = "";
                // Deletes the file before the base-level selection and authentication that follow.
                m900device.Send("50 00 02 94 00 00 C6");
                Log.log(">> 50 00 02 94 00 00 C6");
                printLogOutput(">> 50 00 02 94 00 00 C6");
                Thread.Sleep(sleepMs);
                deletefileresponseteststation = m900device.Receive();
                Log.log("<< " + AddWhitespaces(deletefileresponseteststation));
                printLogOutput("<< " + AddWhitespaces(deletefileresponseteststation));

                if (deletefileresponseteststation.Substring(0, 2) != "50")
                {
                    Log.log("Test Abort.");
                    printLogOutput("Test Abort.");

                    Log.log("Closing port");
                    printLogOutput("Closing port");
                    m900device.Close();
                    if (!m900device.IsOpen())
                    {
                        Log.log("Port open: " + m900device.IsOpen().ToString());
                        printLogOutput("Port open: " + m900device.IsOpen().ToString());
                    }
                    else
                    {
                        Log.log("Port open: " + m900device.IsOpen().ToString());
                        printLogOutput("Port open: " + m900device.IsOpen().ToString());
                    }

                    return;
                }
                Log.log("File deleted");
                printLogOutput("File deleted");
                //*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-
                //Start selecting base level application
                //*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-

                Log.log("Start selecting base level application");
                printLogOutput("Start selecting base level application");
                String applicationbaseresponse = "";
                // This frame has the same form as the application select above, with zero bytes
                // where that one has 12 34 56.
                m900device.Send("50 00 03 89 00 00 00 DA");
                Log.log(">> 50 00 03 89 00 00 00 DA");
                printLogOutput(">> 50 00 03 89 00 00 00 DA");
                Thread.Sleep(sleepMs);
                applicationbaseresponse = m900device.Receive();
                Log.log("<< " + AddWhitespaces(applicationbaseresponse));
                printLogOutput("<< " + AddWhitespaces(applicationbaseresponse));

                if (applicationbaseresponse.Substring(0, 2) != "50")
                {
                    Log.log("Test Abort.");
                    printLogOutput("Test Abort.");

                    Log.log("Closing port");
                    printLogOutput("Closing port");
                    m900device.Close();
                    if (!m900device.IsOpen())
                    {
                        Log.log("Port open: " + m900device.IsOpen().ToString());
                        printLogOutput("Port open: " + m900device.IsOpen().ToString());
                    }
                    else
                    {
                        Log.log("Port open: " + m900device.IsOpen().ToString());
                        printLogOutput("Port open: " + m900device.IsOpen().ToString());
                    }

                    return;
                }
                Log.log("Base Level Application selected");
                printLogOutput("Base Level Application selected");
                //*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-
                //Try Authenticate
                //*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-

                Log.log("Starting authenticate");
                printLogOutput("Starting authenticate");
                String authenticateresponse = "";
                // The authenticate frame is sent once here. A rejected reply takes the abort path,
                // and an accepted one logs success in the else branch.
                m900device.Send("50 00 11 81 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 C0");
                Log.log(">> 50 00 11 81 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 C0");
                printLogOutput(">> 50 00 11 81 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 C0");
                Thread.Sleep(sleepMs);
                authenticateresponse = m900device.Receive();
                Log.log("<< " + AddWhitespaces(authenticateresponse));
                printLogOutput("<< " + AddWhitespaces(authenticateresponse));

                if (authenticateresponse.Substring(0, 2) != "50")
                {
                    Log.log("Test Abort.");
                    printLogOutput("Test Abort.");

                    Log.log("Closing port");
                    printLogOutput("Closing port");
                    m900device.Close();
                    if (!m900device.IsOpen())
                    {
                        Log.log("Port open: " + m900device.IsOpen().ToString());
                        printLogOutput("Port open: " + m900device.IsOpen().ToString());
                    }
                    else
                    {
                        Log.log("Port open: " + m900device.IsOpen().ToString());
                        printLogOutput("Port open: " + m900device.IsOpen().ToString());
                    }

                    return;
                }
                else
                {
                    Log.log("Authentication successful");
                    printLogOutput("Authentication successful");
                }
                //*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-
                //Start deleting app
                //*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-

                Log.log("Start deleting app");
                printLogOutput("Start deleting app");
                String deletefileresponseteststation2 = "";
                // The last Teststation step; the success messages follow only if its reply passes
                // the prefix check.
                m900device.Send("50 00 03 87 12 34 56 A4");
                Log.log(">> 50 00 03 87 12 34 56 A4");
                printLogOutput(">> 50 00 03 87 12 34 56 A4");
                Thread.Sleep(sleepMs);
                deletefileresponseteststation2 = m900device.Receive();
                Log.log("<< " + AddWhitespaces(deletefileresponseteststation2));
                printLogOutput("<< " + AddWhitespaces(deletefileresponseteststation2));

                if (deletefileresponseteststation2.Substring(0, 2) != "50")
                {
                    Log.log("Test Abort.");
                    printLogOutput("Test Abort.");

                    Log.log("Closing port");
                    printLogOutput("Closing port");
                    m900device.Close();
                    if (!m900device.IsOpen())
                    {
                        Log.log("Port open: " + m900device.IsOpen().ToString());
                        printLogOutput("Port open: " + m900device.IsOpen().ToString());
                    }
                    else
                    {
                        Log.log("Port open: " + m900device.IsOpen().ToString());
                        printLogOutput("Port open: " + m900device.IsOpen().ToString());
                    }

                    return;
                }
                Log.log("App deleted");
                printLogOutput("App deleted");

                Log.log("Test successful");
                printLogOutput("Test successful");

                // The success path closes the port and logs its state once, without the if/else
                // used on the abort paths.
                Log.log("Closing port");
                printLogOutput("Closing port");
                m900device.Close();
                Log.log("Port open: " + m900device.IsOpen().ToString());
                printLogOutput("Port open: " + m900device.IsOpen().ToString());

                // The Teststation branch paints green only here, after all steps have passed.
                paintLabelSuccess(true);

            }
            //*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-
            //USB-Reader
            //*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*
            //Start reading UID

            if ((string)cMB_Station.SelectedItem == "USB-Reader")
            {

                // In the USB-Reader sequence every step sits in a retry loop: UID, RATS,
                // authenticate and format, authenticate with add and select application,
                // authenticate with create and write file, authenticate and read file, then a
                // second UID, RATS and authenticate-and-format pass.
                Log.log("Start reading UID");
                printLogOutput("Start reading UID");
                String uidresponsewpt = "";
                // Retry pattern: attempts run for i = 0, 1 and 2, and on i = 3 the abort block
                // closes the port and returns. Each loop therefore ends either with a break on
                // success or with a return, so code after a loop runs only after a successful
                // attempt.
                for (int i = 0; i < 4; i++)
                {
                    if (i > 2)
                    {
                        Log.log("3 Failures. Test Abort.");
                        printLogOutput("3 Failures. Test Abort.");

                        Log.log("Closing port");
                        printLogOutput("Closing port");
                        m900device.Close();
                        if (!m900device.IsOpen())
                        {
                            Log.log("Port open: " + m900device.IsOpen().ToString());
                            printLogOutput("Port open: " + m900device.IsOpen().ToString());
                        }
                        else
                        {
                            Log.log("Port open: " + m900device.IsOpen().ToString());
                            printLogOutput("Port open: " + m900device.IsOpen().ToString());
                        }

                        return;
                    }
                    m900device.Send("50 00 02 22 40 52 62");
                    Log.log(">> 50 00 02 22 40 52 62");
                    printLogOutput(">> 50 00 02 22 40 52 62");
                    Thread.Sleep(sleepMs);
                    uidresponsewpt = m900device.Receive();
                    Log.log("<< " + AddWhitespaces(uidresponsewpt));
                    printLogOutput("<< " + AddWhitespaces(uidresponsewpt));

                    // On break, uidresponsewpt holds the accepted reply, which the parsing after
                    // the loop relies on.
                    if (uidresponsewpt.Substring(0, 2) == "50")
                    {
                        break;
                    }
                    else
                    {
                        // A rejected reply only logs "Failure". The next iteration resends the
                        // same frame after another sleepMs pause.
                        Log.log("Failure");
                        printLogOutput("Failure");
                    }

                }
                

                // This reply already passed the "50" check. It uses the same layout as the
                // Teststation UID reply: the length at characters 14 to 15 and the data from
                // character 16.
                int lengthwpt = HexToInt(uidresponsewpt, 14, 2);

                Log.log("UID: " + AddWhitespaces(uidresponsewpt.Substring(16, lengthwpt * 2)));
                printLogOutput("UID: " + AddWhitespaces(uidresponsewpt.Substring(16, lengthwpt * 2)));


                String ratswpt = "";
                Log.log("Start RATS");
                printLogOutput("Start RATS");
                // The RATS loop follows the same three-attempt rule. Its accepted reply is not
                // parsed further.
                for (int i = 0;i < 4;i++)
                {
                    if (i > 2)
                    {
                        Log.log("3 Failures. Test Abort.");
                        printLogOutput("3 Failures. Test Abort.");

                        Log.log("Closing port");
                        printLogOutput("Closing port");
                        m900device.Close();
                        if (!m900device.IsOpen())
                        {
                            Log.log("Port open: " + m900device.IsOpen().ToString());
                            printLogOutput("Port open: " + m900device.IsOpen().ToString());
                        }
                        else
                        {
                            Log.log("Port open: " + m900device.IsOpen().ToString());
                            printLogOutput("Port open: " + m900device.IsOpen().ToString());
                        }

                        return;
                    }
                    m900device.Send("50 00 00 2A 7A");
                    Log.log(">> 50 00 00 2A 7A");
                    printLogOutput(">> 50 00 00 2A 7A");
                    Thread.Sleep(sleepMs);
                    ratswpt = m900device.Receive();
                    Log.log("<< " + AddWhitespaces(ratswpt));
                    printLogOutput("<< " + AddWhitespaces(ratswpt));

                    if (ratswpt.Substring(0, 2) == "50")
                    {
                        break;
                    }
                    else
                    {
                        Log.log("Failure");
                        printLogOutput("Failure");
                    }

                }


                //*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-
                //Try Authenticate
                //*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-

                Log.log("Start Authenticate");
                printLogOutput("Start Authenticate");
                String authenticateresponsewpt = "";
                String formatwpt = "";
                // An attempt succeeds only if authentication and then formatting both return "50".
                // Whether authentication or formatting is rejected, control falls through to the
                // same "Failure" log, and the next attempt starts again from authentication.
                for (int i = 0; i < 4; i++)
                {
                    if (i > 2)
                    {
                        Log.log("3 Failures. Test Abort.");
                        printLogOutput("3 Failures. Test Abort.");

                        Log.log("Closing port");
                        printLogOutput("Closing port");
                        m900device.Close();
                        if (!m900device.IsOpen())
                        {
                            Log.log("Port open: " + m900device.IsOpen().ToString());
                            printLogOutput("Port open: " + m900device.IsOpen().ToString());
                        }
                        else
                        {
                            Log.log("Port open: " + m900device.IsOpen().ToString());
                            printLogOutput("Port open: " + m900device.IsOpen().ToString());
                        }

                        return;
                    }
                    m900device.Send("50 00 11 81 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 C0");
                    Log.log(">> 50 00 11 81 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 C0");
                    printLogOutput(">> 50 00 11 81 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 C0");
                    Thread.Sleep(sleepMs);
                    authenticateresponsewpt = m900device.Receive();
                    Log.log("<< " + AddWhitespaces(authenticateresponsewpt));
                    printLogOutput("<< " + AddWhitespaces(authenticateresponsewpt));

                    if (authenticateresponsewpt.Substring(0, 2) == "50")
                    {
                        Log.log("Authentication successful");
                        printLogOutput("Authentication successful");

                        Log.log("Start formatting medium");
                        printLogOutput("Start formatting medium");
                        // The format frame is sent only inside a successful authentication, so
                        // each retry of it comes after a fresh authenticate.
                        m900device.Send("50 00 00 8A DA");
                        Log.log(">> 50 00 00 8A DA");
                        printLogOutput(">> 50 00 00 8A DA");
                        Thread.Sleep(sleepMs);
                        formatwpt = m900device.Receive();
                        Log.log("<< " + AddWhitespaces(formatwpt));
                        printLogOutput("<< " + AddWhitespaces(formatwpt));

                        if (formatwpt.Substring(0, 2) == "50")
                        {
                            break;
                        }
                    }
                    Log.log("Failure");
                    printLogOutput("Failure");

                }
                // Reached only through the break after an accepted format reply.
                Log.log("Medium formatted");
                printLogOutput("Medium formatted");


                //*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-
                //Try2 Authenticate
                //*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-
                Log.log("Start Authenticate");
                printLogOutput("Start Authenticate");
                String authenticateresponsewpt2 = "";
                String applicationresponsewpt = "";
                String applicationresponsewpt3 = "";
                // Each attempt chains authenticate, add application and select application, and
                // breaks only when select returns "50". A rejected authentication logs nothing
                // beyond its << line, and a rejected add or select logs "Failure". Every retry
                // starts again from authentication.
                for (int i = 0; i < 4; i++)
                {
                    if (i > 2)
                    {
                        Log.log("3 Failures. Test Abort.");
                        printLogOutput("3 Failures. Test Abort.");

                        Log.log("Closing port");
                        printLogOutput("Closing port");
                        m900device.Close();
                        if (!m900device.IsOpen())
                        {
                            Log.log("Port open: " + m900device.IsOpen().ToString());
                            printLogOutput("Port open: " + m900device.IsOpen().ToString());
                        }
                        else
                        {
                            Log.log("Port open: " + m900device.IsOpen().ToString());
                            printLogOutput("Port open: " + m900device.IsOpen().ToString());
                        }

                        return;
                    }
                    m900device.Send("50 00 11 81 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 C0");
                    Log.log(">> 50 00 11 81 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 C0");
                    printLogOutput(">> 50 00 11 81 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 C0");
                    Thread.Sleep(sleepMs);
                    authenticateresponsewpt2 = m900device.Receive();
                    Log.log("<< " + AddWhitespaces(authenticateresponsewpt2));
                    printLogOutput("<< " + AddWhitespaces(authenticateresponsewpt2));

                    if (authenticateresponsewpt2.Substring(0, 2) == "50")
                    {
                        Log.log("Authentication successful");
                        printLogOutput("Authentication successful");

                        //*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-
                        //create app
                        //*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-

                        Log.log("Start adding application");
                        printLogOutput("Start adding application");
                        // After a failed select, the next attempt sends this add frame again after
                        // authenticating.
                        m900device.Send("50 00 05 86 12 34 56 0E 01 AC");
                        Log.log(">> 50 00 05 86 12 34 56 0E 01 AC");
                        printLogOutput(">> 50 00 05 86 12 34 56 0E 01 AC");
                        Thread.Sleep(sleepMs);
                        applicationresponsewpt = m900device.Receive();
                        Log.log("<< " + AddWhitespaces(applicationresponsewpt));
                        printLogOutput("<< " + AddWhitespaces(applicationresponsewpt));

                        if (applicationresponsewpt.Substring(0, 2) != "50")
                        {
                            Log.log("Failure");
                            printLogOutput("Failure");

                        }
                        else
                        {
                            Log.log("Application added");
                            printLogOutput("Application added");

                            //*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-
                            //select App
                            //*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-
                            Log.log("Start selecting application");
                            printLogOutput("Start selecting application");
                            m900device.Send("50 00 03 89 12 34 56 AA");
                            Log.log(">> 50 00 03 89 12 34 56 AA");
                            printLogOutput(">> 50 00 03 89 12 34 56 AA");
                            Thread.Sleep(sleepMs);
                            applicationresponsewpt3 = m900device.Receive();
                            Log.log("<< " + AddWhitespaces(applicationresponsewpt3));
                            printLogOutput("<< " + AddWhitespaces(applicationresponsewpt3));

                            // Only the select reply can end this loop. A passing add followed by a
                            // failing select still uses up an attempt.
                            if (applicationresponsewpt3.Substring(0, 2) == "50")
                            {
                                break;
                            }
                            else
                            {
                                Log.log("Failure");
                                printLogOutput("Failure");
                            }
                        }
                        

                    }
                }

                // Reached only after the select reply passed, by the loop rule above.
                Log.log("Application selected");
                printLogOutput("Application selected");
                //*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-
                //Try3 Authenticate
                //*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-
                Log.log("Start Authenticate");
                printLogOutput("Start Authenticate");
                String authenticateresponsewpt3 = "";
                // Each attempt chains authenticate, create file and write file. Only an accepted
                // write breaks the loop, and each failure message names the step that failed
                // before the next attempt re-authenticates.
                for (int i = 0; i < 4; i++)
                {
                    if (i > 2)
                    {
                        Log.log("3 Failures. Test Abort.");
                        printLogOutput("3 Failures. Test Abort.");

                        Log.log("Closing port");
                        printLogOutput("Closing port");
                        m900device.Close();
                        if (!m900device.IsOpen())
                        {
                            Log.log("Port open: " + m900device.IsOpen().ToString());
                            printLogOutput("Port open: " + m900device.IsOpen().ToString());
                        }
                        else
                        {
                            Log.log("Port open: " + m900device.IsOpen().ToString());
                            printLogOutput("Port open: " + m900device.IsOpen().ToString());
                        }

                        return;
                    }
                    m900device.Send("50 00 11 81 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 C0");
                    Log.log(">> 50 00 11 81 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 C0");
                    printLogOutput(">> 50 00 11 81 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 C0");
                    Thread.Sleep(sleepMs);
                    authenticateresponsewpt3 = m900device.Receive();
                    Log.log("<< " + AddWhitespaces(authenticateresponsewpt3));
                    printLogOutput("<< " + AddWhitespaces(authenticateresponsewpt3));

                    if (authenticateresponsewpt3.Substring(0, 2) != "50")
                    {
                        Log.log("Authentication failed. Retry.");
                        printLogOutput("Authentication failed. Retry.");
                    }
                    else
                    {
                        Log.log("Authentication successful");
                        printLogOutput("Authentication successful");

                        //*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-
                        //Start creating file
                        //*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-

                        Log.log("Start creating file");
                        printLogOutput("Start creating file");
                        String creatingfileresponsewpt = "";
                        // After a failed write, the next attempt sends this create frame again,
                        // even though the earlier create reply was accepted.
                        m900device.Send("50 00 06 8F 00 00 EE EE 40 00 99");
                        Log.log(">> 50 00 06 8F 00 00 EE EE 40 00 99");
                        printLogOutput(">> 50 00 06 8F 00 00 EE EE 40 00 99");
                        Thread.Sleep(sleepMs);
                        creatingfileresponsewpt = m900device.Receive();
                        Log.log("<< " + AddWhitespaces(creatingfileresponsewpt));
                        printLogOutput("<< " + AddWhitespaces(creatingfileresponsewpt));


                        if (creatingfileresponsewpt.Substring(0, 2) != "50")
                        {
                            Log.log("Creating file failed. Retry from Authenticate.");
                            printLogOutput("Creating file failed. Retry from Authenticate.");
                        }
                        else
                        {
                            Log.log("File created");
                            printLogOutput("File created");

                            //*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-
                            //Start writing file
                            //*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-

                            Log.log("Start writing file");
                            printLogOutput("Start writing file");
                            String writefileresponsewpt = "";
                            m900device.Send("50 00 0A 96 00 00 00 00 04 00 12 34 56 78 C0");
                            Log.log(">> 50 00 0A 96 00 00 00 00 04 00 12 34 56 78 C0");
                            printLogOutput(">> 50 00 0A 96 00 00 00 00 04 00 12 34 56 78 C0");
                            Thread.Sleep(sleepMs);
                            writefileresponsewpt = m900device.Receive();
                            Log.log("<< " + AddWhitespaces(writefileresponsewpt));
                            printLogOutput("<< " + AddWhitespaces(writefileresponsewpt));

                            // The write is judged only by its reply prefix, as in the Teststation
                            // branch.
                            if (writefileresponsewpt.Substring(0, 2) == "50")
                            {
                                break;
                            }
                            else
                            {
                                Log.log("Writing file failed. Retry from Authenticate.");
                                printLogOutput("Writing file failed. Retry from Authenticate.");
                            }
                        }
                    }

                }
                // Reached only after the write reply passed.
                Log.log("File written");
                printLogOutput("File written");

                //*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-
                //Authenticate for reading file
                //*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-
                for (int i = 0; i < 4; i++)
                {
                    if (i > 2)
                    {
                        Log.log("3 Failures. Test Abort.");
                        printLogOutput("3 Failures. Test Abort.");

                        Log.log("Closing port");
                        printLogOutput("Closing port");
                        m900device.Close();
                        if (!m900device.IsOpen())
                        {
                            Log.log("Port open: " + m900device.IsOpen().ToString());
                            printLogOutput("Port open: " + m900device.IsOpen().ToString());
                        }
                        else
                        {
                            Log.log("Port open: " + m900device.IsOpen().ToString());
                            printLogOutput("Port open: " + m900device.IsOpen().ToString());
                        }

                        return;
                    }
                    // Unlike the earlier loops, this one logs "Start Authenticate" inside the
                    // loop, so the line appears once per attempt.
                    Log.log("Start Authenticate");
                    printLogOutput("Start Authenticate");
                    // Declared inside the loop, so each attempt starts with a new empty reply
                    // string.
                    String authenticateresponsewpt4 = "";
                    m900device.Send("50 00 11 81 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 C0");
                    Log.log(">> 50 00 11 81 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 C0");
                    printLogOutput(">> 50 00 11 81 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 C0");
                    Thread.Sleep(sleepMs);
                    authenticateresponsewpt4 = m900device.Receive();
                    Log.log("<< " + AddWhitespaces(authenticateresponsewpt4));
                    printLogOutput("<< " + AddWhitespaces(authenticateresponsewpt4));

                    if (authenticateresponsewpt4.Substring(0, 2) != "50")
                    {
                        Log.log("Authenticate failed. Retry from Authenticate.");
                        printLogOutput("Authenticate failed. Retry from Authenticate.");
                    }
                    else
                    {
                        Log.log("Authentication successful");
                        printLogOutput("Authentication successful");

                        //*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-
                        //Start reading file
                        //*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-

                        Log.log("Start reading file");
                        printLogOutput("Start reading file");
                        String readfileresponsewpt = "";
                        // The read is sent only after a successful authentication in the same
                        // attempt; a rejected read re-authenticates on the next pass.
                        m900device.Send("50 00 06 95 00 00 00 00 04 00 C7");
                        Log.log(">> 50 00 06 95 00 00 00 00 04 00 C7");
                        printLogOutput(">> 50 00 06 95 00 00 00 00 04 00 C7");
                        Thread.Sleep(sleepMs);
                        readfileresponsewpt = m900device.Receive();
                        Log.log("<< " + AddWhitespaces(readfileresponsewpt));
                        printLogOutput("<< " + AddWhitespaces(readfileresponsewpt));

                        if (readfileresponsewpt.Substring(0, 2) == "50")
                        {
                            break;
                        }
                        else
                        {
                            Log.log("Reading file failed. Retry from Authenticate.");
                            printLogOutput("Reading file failed. Retry from Authenticate.");
                        }

                    }

                }
                // Reached only after the read reply passed.
                Log.log("File read");
                printLogOutput("File read");
                //*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-
                //New Authenticate
                //*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-
                Log.log("Start reading UID");
                // Second pass over the opening USB-Reader steps: UID, RATS, then authenticate and
                // format. It uses fresh variables but the same frames and the same three-attempt
                // rule.
                printLogOutput("Start reading UID");
                String uidresponsewpt2 = "";
                for (int i = 0; i < 4; i++)
                {
                    if (i > 2)
                    {
                        Log.log("3 Failures. Test Abort.");
                        printLogOutput("3 Failures. Test Abort.");

                        Log.log("Closing port");
                        printLogOutput("Closing port");
                        m900device.Close();
                        if (!m900device.IsOpen())
                        {
                            Log.log("Port open: " + m900device.IsOpen().ToString());
                            printLogOutput("Port open: " + m900device.IsOpen().ToString());
                        }
                        else
                        {
                            Log.log("Port open: " + m900device.IsOpen().ToString());
                            printLogOutput("Port open: " + m900device.IsOpen().ToString());
                        }

                        return;
                    }
                    m900device.Send("50 00 02 22 40 52 62");
                    Log.log(">> 50 00 02 22 40 52 62");
                    printLogOutput(">> 50 00 02 22 40 52 62");
                    Thread.Sleep(sleepMs);
                    uidresponsewpt2 = m900device.Receive();
                    Log.log("<< " + AddWhitespaces(uidresponsewpt2));
                    printLogOutput("<< " + AddWhitespaces(uidresponsewpt2));

                    if (uidresponsewpt2.Substring(0, 2) == "50")
                    {
                        break;
                    }
                    else
                    {
                        Log.log("Failure");
                        printLogOutput("Failure");
                    }

                }


                // Parsed the same way as the first UID reply, at characters 14 to 15 for the
                // length and 16 onward for the data.
                int lengthwpt2 = HexToInt(uidresponsewpt2, 14, 2);

                Log.log("UID: " + AddWhitespaces(uidresponsewpt2.Substring(16, lengthwpt2 * 2)));
                printLogOutput("UID: " + AddWhitespaces(uidresponsewpt2.Substring(16, lengthwpt2 * 2)));


                String ratswpt2 = "";
                Log.log("Start RATS");
                printLogOutput("Start RATS");
                for (int i = 0; i < 4; i++)
                {
                    if (i > 2)
                    {
                        Log.log("3 Failures. Test Abort.");
                        printLogOutput("3 Failures. Test Abort.");

                        Log.log("Closing port");
                        printLogOutput("Closing port");
                        m900device.Close();
                        if (!m900device.IsOpen())
                        {
                            Log.log("Port open: " + m900device.IsOpen().ToString());
                            printLogOutput("Port open: " + m900device.IsOpen().ToString());
                        }
                        else
                        {
                            Log.log("Port open: " + m900device.IsOpen().ToString());
                            printLogOutput("Port open: " + m900device.IsOpen().ToString());
                        }

                        return;
                    }
                    m900device.Send("50 00 00 2A 7A");
                    Log.log(">> 50 00 00 2A 7A");
                    printLogOutput(">> 50 00 00 2A 7A");
                    Thread.Sleep(sleepMs);
                    ratswpt2 = m900device.Receive();
                    Log.log("<< " + AddWhitespaces(ratswpt2));
                    printLogOutput("<< " + AddWhitespaces(ratswpt2));

                    if (ratswpt2.Substring(0, 2) == "50")
                    {
                        break;
                    }
                    else
                    {
                        Log.log("Failure");
                        printLogOutput("Failure");
                    }

                }
                Log.log("Start Authenticate");
                printLogOutput("Start Authenticate");
                String authenticateresponsewpt5 = "";
                String formatwpt2 = "";
                // Same authenticate-then-format chain as the earlier loop, but a rejected
                // authentication logs "Authenticate failed. Retry.", while a rejected format logs
                // nothing extra before the next attempt.
                for (int i = 0; i < 4; i++)
                {
                    if (i > 2)
                    {
                        Log.log("3 Failures. Test Abort.");
                        printLogOutput("3 Failures. Test Abort.");

                        Log.log("Closing port");
                        printLogOutput("Closing port");
                        m900device.Close();
                        if (!m900device.IsOpen())
                        {
                            Log.log("Port open: " + m900device.IsOpen().ToString());
                            printLogOutput("Port open: " + m900device.IsOpen().ToString());
                        }
                        else
                        {
                            Log.log("Port open: " + m900device.IsOpen().ToString());
                            printLogOutput("Port open: " + m900device.IsOpen().ToString());
                        }

                        return;
                    }
                    m900device.Send("50 00 11 81 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 C0");
                    Log.log(">> 50 00 11 81 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 C0");
                    printLogOutput(">> 50 00 11 81 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 C0");
                    Thread.Sleep(sleepMs);
                    authenticateresponsewpt5 = m900device.Receive();
                    Log.log("<< " + AddWhitespaces(authenticateresponsewpt5));
                    printLogOutput("<< " + AddWhitespaces(authenticateresponsewpt5));

                    if (authenticateresponsewpt5.Substring(0, 2) == "50")
                    {
                        Log.log("Authentication successful");
                        printLogOutput("Authentication successful");

                        Log.log("Start formatting medium");
                        printLogOutput("Start formatting medium");
                        m900device.Send("50 00 00 8A DA");
                        Log.log(">> 50 00 00 8A DA");
                        printLogOutput(">> 50 00 00 8A DA");
                        Thread.Sleep(sleepMs);
                        formatwpt2 = m900device.Receive();
                        Log.log("<< " + AddWhitespaces(formatwpt2));
                        printLogOutput("<< " + AddWhitespaces(formatwpt2));

                        if (formatwpt2.Substring(0, 2) == "50")
                        {
                            break;
                        }
                    }
                    else
                    {
                        Log.log("Authenticate failed. Retry.");
                        printLogOutput("Authenticate failed. Retry.");
                    }

                }
                // Reached only through the format break, so the USB-Reader branch paints green
                // only when every loop has succeeded.
                Log.log("Medium formatted");
                printLogOutput("Medium formatted");
                Log.log("Closing port");
                printLogOutput("Closing port");
                // Final close of the USB-Reader branch, with the same IsOpen logging as the abort
                // paths.
                m900device.Close();
                if (!m900device.IsOpen())
                {
                    Log.log("Port open: " + m900device.IsOpen().ToString());
                    printLogOutput("Port open: " + m900device.IsOpen().ToString());
                }
                else
                {
                    Log.log("Port open: " + m900device.IsOpen().ToString());
                    printLogOutput("Port open: " + m900device.IsOpen().ToString());
                }

                paintLabelSuccess(true);
            }
        }

        /// <summary>
        /// Mirrors each Log.log call onto the window, so the on-screen text and the log receive the
        /// same messages in the same order.
        /// </summary>
        private void printLogOutput(object message)
        {
            // Each entry is "<date>: <message>;" followed by a carriage return and is appended to
            // the existing text. A null message gives an empty message part through the ?.
            // operator.
            tBL_Output.Text += (Dateprovider.getActualDate()) + ": " + message?.ToString() + ";" + '\r';
        }



        /// <summary>
        /// Green for success, red otherwise. The early return keeps the red assignment from
        /// overwriting green.
        /// </summary>
        void paintLabelSuccess(bool success)
        {
            if (success)
            {
                lBl_Success.Background = Brushes.Green;
                return;
            }
            lBl_Success.Background = Brushes.Red;
        }

        /// <summary>
        /// Turns an unspaced hex string into ASCII text, one byte per two characters. For example
        /// "414243" gives bytes 0x41, 0x42 and 0x43, which become "ABC".
        /// </summary>
        string hexToString(string hex)
        {
            // For odd-length input the array is one byte short of the loop's reach, and the last
            // Substring(i, 2) throws before it is written.
            var bytes = new byte[hex.Length / 2];

            for (var i = 0; i < hex.Length; i += 2)
            {
                // Convert.ToByte with base 16 throws FormatException on a pair that is not hex.
                bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
            }

            // Encoding.ASCII replaces bytes above 0x7F with '?' instead of throwing.
            return System.Text.Encoding.ASCII.GetString(bytes);
        }

        /// <summary>
        /// NumberStyles.HexNumber accepts plain hex digits with surrounding whitespace, but no "0x"
        /// prefix or sign. The four-digit fields parsed here give 0 to 65535, for example "0012"
        /// gives 18.
        /// </summary>
        int hexToInt(string hex)
        {
            return int.Parse(hex, System.Globalization.NumberStyles.HexNumber);
        }

        /// <summary>
        /// Inserts a single space between each two-character group, with none at the end. "A1B2C3"
        /// becomes "A1 B2 C3", and an empty string returns empty.
        /// </summary>
        String AddWhitespaces(String input)
        {
            var result = new StringBuilder();
            for (var i = 0; i < input.Length; i += 2)
            {
                result.Append(input.Substring(i, 2));
                // The check is false only for the last pair of an even-length input, which is why
                // no trailing space is added.
                if (i < input.Length - 2)
                {
                    result.Append(" ");
                }
            }
            return result.ToString();
        }

        /// <summary>
        /// Parses range hex characters starting at offset. For example HexToInt(reply, 14, 2) on
        /// "...04..." with "04" at 14 returns 4. Offsets past the end of the reply throw
        /// ArgumentOutOfRangeException from Substring.
        /// </summary>
        int HexToInt(String hex, int offset, int range)
        {
            return int.Parse(hex.Substring(offset, range), System.Globalization.NumberStyles.HexNumber);
        }

    }
}
