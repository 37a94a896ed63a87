/*
 * Runs a Media Center add-in that listens on loopback port 2200 for 8-byte command headers. For a
 * sensor alarm whose sensor maps to a camera in the registry, it shows a Yes/No dialog offering
 * live video. Initialize opens the native shared store and zeroes value 0, then Launch blocks its
 * thread in the listen loop until Uninitialize sets the stop flag. Choosing Yes writes the pending
 * camera number plus one into shared value 0 and opens a local HTML page; while that value is
 * positive, incoming headers are dropped. The _sensorcamerano field stops a second alarm dialog
 * from opening while one is pending.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;
using System.Net;
using System.Net.Sockets;
using Microsoft.Win32;

using Microsoft.MediaCenter.AddIn;
using DVRRmtUtil;

namespace MediaCenter.DVRRmtAddIns
{
    /// <summary>
    /// Decoded form of the 8-byte header read from the socket, lowest byte first: two bytes of
    /// command, one of category, one of answer (the sensor number for alarms) and four of size.
    /// </summary>
    [Serializable]
    public struct MCECommandHeader
    {
        public UInt16 wCommand;
        public Byte btCategory;
        public Byte btAnswer;
        public UInt32 dwSize;
    }

    public class AlarmAgent : MarshalByRefObject, IAddInModule, IAddInEntryPoint
    {
        /// <summary>
        /// Set by Uninitialize and tested by both listen loops between polls and reads, so the
        /// listener winds down after the current read returns.
        /// </summary>
        bool _stopListeningFlag = false;
        /// <summary>
        /// Guards header processing; the finally block clears it on every path, including each
        /// continue.
        /// </summary>
        bool _remoterunning = false;
        /// <summary>
        /// Holds the alarmed camera number plus one while a dialog is open, so 0 means none is
        /// pending; camera 0, for example, is stored as 1.
        /// </summary>
        int _sensorcamerano = 0;

        private const int OKBUTTON = 0x01;
        private const int CANCELBUTTON = 0x02;
        private const int YESBUTTON = 0x04;
        private const int NOBUTTON = 0x08;

        /// <summary>
        /// MB_YES is the dialog result that OnButtonPress treats as a request for live video.
        /// </summary>
        private const int MB_YES = 2;
        private const int MB_NO = 3;

        /// <summary>
        /// Command code that raises an alarm prompt; any other command ends the client session.
        /// </summary>
        private const int MCECMD_SENSORALARM = 200;

        private string _context;
        AddInHost mcHost;

        void IAddInModule.Initialize(IDictionary dictAppInfo, IDictionary dictEntryPoint)
        {
            _context = dictEntryPoint["Context"] as string;
            DVRRmtUtil.DVRRmtUtil.MCEShareOpen();

            // Zeroes shared value 0, because a positive value there makes the listener discard
            // every incoming header.
            DVRRmtUtil.DVRRmtUtil.MCEShareSetIntValue(0, 0);
        }

        void IAddInModule.Uninitialize()
        {
            DVRRmtUtil.DVRRmtUtil.MCEShareClose();
            _stopListeningFlag = true;
        }

        void IAddInEntryPoint.Launch(AddInHost host)
        {
            // Marked as background because this thread stays in the listen loop, and a background
            // thread does not keep the process alive on its own.
            Thread.CurrentThread.IsBackground = true;
            this.mcHost = host;
            this.DVRRemoteListen();
        }

        private void Log(string strMessage)
        {
        }

        /// <summary>
        /// Returns the camera number linked to a sensor, or -1 when the sensor's bit is clear in
        /// SENSORENABLEDMASK or the settings can't be read. For example, sensor 3 tests bit 3, of value
        /// 8, in the mask and then reads SENSORCAMERA3.
        /// </summary>
        private int GetCameraOfSensor(int nSensor)
        {
            try
            {
                RegistryKey regKeyDVRRmtSettings = Registry.CurrentUser.OpenSubKey("Software\\DVR4MCE", false);

                int nCamera;
                // A missing key, a missing value or a non-integer value throws here or on the
                // camera read, and the catch turns that into -1.
                int nSensorMask = (int)regKeyDVRRmtSettings.GetValue("SENSORENABLEDMASK");
                if ((nSensorMask & (1 << nSensor)) != 0)
                {
                    String sCameraName = "SENSORCAMERA" + nSensor.ToString();
                    nCamera = (int)regKeyDVRRmtSettings.GetValue(sCameraName);
                }
                else
                {
                    nCamera = -1;
                }

                regKeyDVRRmtSettings.Close();
                return nCamera;
            }
            catch (System.Exception)
            {
                return -1;
            }
        }
        /// <summary>
        /// Serves one loopback client at a time, polling every 100 ms. It reads 8-byte headers
        /// until the peer closes, a non-alarm command arrives, a read fails or the stop flag is
        /// set, then closes the client and waits for the next one.
        /// </summary>
        private void DVRRemoteListen()
        {
            lock (this)
            {
                int iPort = 2200;

                try
                {
                    object[] rgButtons = new object[2];
                    rgButtons[0] = YESBUTTON;   // 4
                    rgButtons[1] = NOBUTTON;    // 8

                    // Binding to loopback accepts connections only from this machine.
                    string connectNodeIP = "127.0.0.1";

                    IPAddress ipAddress = IPAddress.Parse(connectNodeIP);

                    // Create TcpListener
                    TcpListener listener = new TcpListener(ipAddress, iPort);
                    listener.Start();

                    while (!_stopListeningFlag)
                    {
                        lock (this)
                        {
                            // Polling Pending() instead of blocking in AcceptTcpClient lets the
                            // loop recheck the stop flag every 100 ms.
                            if (listener.Pending())
                            {
                                //Accept TcpClient connection..
                                TcpClient client = listener.AcceptTcpClient();
                                NetworkStream stream = client.GetStream();

                                while (!_stopListeningFlag)
                                {
                                    try
                                    {
                                        if (stream.CanRead)
                                        {
                                            Byte[] readBytes = new Byte[8];
                                            // A return of zero means the client closed the
                                            // connection, which ends this session.
                                            int nBytes = stream.Read(readBytes, 0, 8);
                                            if (nBytes == 0)
                                            {
                                                break;
                                            }
                                            // While shared value 0 is positive (NavigateDVRRemote
                                            // sets it to the camera number plus one), each header
                                            // is discarded; continue also skips the 100 ms sleep.
                                            if ( DVRRmtUtil.DVRRmtUtil.MCEShareGetIntValue(0, 0) > 0)
                                            {
                                                continue;
                                            }

                                            DVRRmtUtil.DVRRmtUtil.MCEShareSetIntValue(0, 0);

                                            if (nBytes > 0)
                                            {
                                                if (_remoterunning)
                                                {
                                                    continue;
                                                }

                                                _remoterunning = true;

                                                try
                                                {
                                                    // A continue inside this try still runs the finally,
                                                    // so _remoterunning is cleared before the next read.
                                                    if (DVRRmtUtil.DVRRmtUtil.MCEIsRemoteRunning())
                                                    {
                                                        continue;
                                                    }
                                                    try
                                                    {
                                                        MCECommandHeader sMCECMD;
                                                        // Bytes C8 00 decode as 200 + 0 * 256 = 200, which
                                                        // equals MCECMD_SENSORALARM.
                                                        sMCECMD.wCommand = Convert.ToUInt16(readBytes[0] + readBytes[1] * 256);
                                                        sMCECMD.btCategory = readBytes[2];
                                                        sMCECMD.btAnswer = readBytes[3];
                                                        sMCECMD.dwSize = Convert.ToUInt32(readBytes[4] + readBytes[5] * 256 + readBytes[6] * 65536 + readBytes[7] * 16777216);

                                                        if (sMCECMD.wCommand == MCECMD_SENSORALARM)
                                                        {
                                                            // The answer byte is taken as the sensor number; a
                                                            // result of -1 (sensor disabled or settings
                                                            // unreadable) skips the prompt.
                                                            int nCamera = GetCameraOfSensor(sMCECMD.btAnswer);
                                                            if (nCamera >= 0)
                                                            {
                                                                string iconpath = Environment.ExpandEnvironmentVariables("%WINDIR%") + @"\ehome\camera.png";

                                                                StringBuilder sb = new StringBuilder();
                                                                DVRRmtUtil.DVRRmtUtil.MCEGetPositionName(nCamera, sb, 20);
                                                                // Checked again after the name lookup, so the alarm
                                                                // is dropped if the remote is now running or a
                                                                // dialog is already pending.
                                                                if ( DVRRmtUtil.DVRRmtUtil.MCEIsRemoteRunning())
                                                                {
                                                                    continue;
                                                                }
                                                                if (_sensorcamerano > 0)
                                                                {
                                                                    continue;
                                                                }

                                                                // Set before the dialog opens; OnButtonPress clears
                                                                // it when the dialog closes.
                                                                _sensorcamerano = nCamera + 1;

                                                                this.mcHost.HostControl.Dialog("An alarm has occurred.\nDo you want to see live video?",
                                                                        sb.ToString(),
                                                                        rgButtons,
                                                                        5,
                                                                        false,
                                                                        iconpath,
                                                                        new OnDialogCloseDelegate(this.OnButtonPress));

                                                            }
                                                        }
                                                        else
                                                        {
                                                            // Any command other than a sensor alarm ends this
                                                            // client's session, and the client is closed below.
                                                            break;
                                                        }

                                                    }
                                                    catch (Exception)
                                                    {
                                                    }
                                                }
                                                finally
                                                {
                                                    _remoterunning = false;
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception)
                                    {
                                        // A read or stream failure outside the inner catch ends
                                        // the session instead of retrying.
                                        break;
                                    }

                                    Thread.Sleep(100);
                                }
                                client.Close();
                            }
                            Thread.Sleep(100);
                        }
                    }
                    listener.Stop();
                }
                catch (SocketException se)
                {
                    // A socket error, such as failing to bind the port, is shown to the user; any
                    // other exception ends the listener without notice.
                    Alert(se.Message);
                }
                catch (Exception)
                {
                }
            }
        }

        private void Alert(string sMessage)
        {
            mcHost.HostControl.Dialog(sMessage, "Media Center Add-In Message", 1, 0, true);
        }
    
        /// <summary>
        /// Does nothing if the remote is already running. Otherwise it publishes the pending camera
        /// (number plus one) in shared value 0, which also makes the listener drop headers, and
        /// opens the local viewer page.
        /// </summary>
        public void NavigateDVRRemote()
        {
            if (DVRRmtUtil.DVRRmtUtil.MCEIsRemoteRunning())
            {
                return;
            }

            DVRRmtUtil.DVRRmtUtil.MCEShareSetIntValue(0, _sensorcamerano);

            mcHost.HostControl.NavigateToPage(PageId.ExtensibilityURL, @"C:\DVR\MCE\MCEDVR.html");
        }

        /// <summary>
        /// Dialog close callback: Yes navigates to live video, and every result clears
        /// _sensorcamerano so the next alarm can raise a dialog.
        /// </summary>
        public void OnButtonPress(int iReturnValue)
        {
            if (iReturnValue == MB_YES)
            {
                NavigateDVRRemote();
            }

            _sensorcamerano = 0;
        }
    }
}
