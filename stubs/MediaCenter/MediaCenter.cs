// Stand-in for the Media Center host: the Microsoft.MediaCenter assembly, with only the members that
// AlarmAgent uses, and the program that loads a background add-in as the host does. Dialogs and
// page navigations are written to the output; the user's answers to a dialog are read from the input.
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Threading;

namespace Microsoft.MediaCenter.AddIn
{
    public interface IAddInModule
    {
        void Initialize(IDictionary appInfo, IDictionary entryPointInfo);
        void Uninitialize();
    }

    public interface IAddInEntryPoint
    {
        void Launch(AddInHost host);
    }

    public enum PageId
    {
        ExtensibilityURL
    }

    public delegate void OnDialogCloseDelegate(int dialogResult);

    public class AddInHost
    {
        public AddInHost(HostControl hostControl)
        {
            HostControl = hostControl;
        }

        public HostControl HostControl { get; private set; }
    }

    public class HostControl
    {
        // The host's close codes for the answers the user types; 5 is sent when the timeout passes.
        static readonly string[] Answers = { "ok", "cancel", "yes", "no" };
        const int TimeoutCode = 5;
        static readonly string[] ButtonNames = { "Ok", "Cancel", "Yes", "No" };

        readonly TextWriter output;
        OnDialogCloseDelegate pendingCallback;
        Timer pendingTimeout;

        public HostControl(TextWriter output)
        {
            this.output = output;
        }

        public void Dialog(string text, string caption, int buttonCodes, int timeout, bool isModal)
        {
            Show(text, caption, Buttons(buttonCodes), timeout, null);
        }

        public void Dialog(string text, string caption, object[] buttonCodes, int timeout, bool isModal, string imagePath, OnDialogCloseDelegate callback)
        {
            Show(text, caption, string.Join(", ", buttonCodes.Select(button => button is int ? Buttons((int)button) : button)), timeout, imagePath);
            lock (this)
            {
                pendingCallback = callback;
                if (timeout > 0)
                    pendingTimeout = new Timer(state => Close("timeout", TimeoutCode), null, timeout * 1000, Timeout.Infinite);
            }
        }

        public void NavigateToPage(PageId pageId, object target)
        {
            output.WriteLine("NavigateToPage {0}: {1}", pageId, target);
        }

        /// <summary>Closes the open dialog with the code of the answer the user typed.</summary>
        public void Answer(string answer)
        {
            int code = Array.IndexOf(Answers, answer.ToLowerInvariant());
            if (code < 0)
                output.WriteLine("Answer ok, cancel, yes or no, or quit.");
            else
                Close(answer, code);
        }

        void Close(string answer, int code)
        {
            OnDialogCloseDelegate callback;
            lock (this)
            {
                callback = pendingCallback;
                pendingCallback = null;
                if (pendingTimeout != null)
                    pendingTimeout.Dispose();
                pendingTimeout = null;
            }
            if (callback == null)
            {
                output.WriteLine("No dialog is open.");
                return;
            }
            output.WriteLine("Dialog closed: {0} ({1})", answer, code);
            callback(code);
        }

        void Show(string text, string caption, string buttons, int timeout, string imagePath)
        {
            output.WriteLine("Dialog caption: {0}\nDialog text: {1}\nDialog buttons: {2}; timeout: {3}; image: {4}", caption, text, buttons, timeout, imagePath);
        }

        static string Buttons(int buttonCodes)
        {
            return string.Join(", ", ButtonNames.Where((name, bit) => (buttonCodes & (1 << bit)) != 0));
        }
    }

    /// <summary>
    /// The host's part in running a background add-in: creates the class that the add-in's
    /// registration names, initializes it, launches it on a thread of its own, passes the user's
    /// answers to its dialogs, and uninitializes it on the line quit or at the end of the input.
    /// </summary>
    public static class AddInLoader
    {
        public static void Main(string[] args)
        {
            Run(args[0], Console.In, Console.Out);
        }

        /// <summary>Returns the thread that runs Launch, once the add-in is uninitialized.</summary>
        public static Thread Run(string addInType, TextReader input, TextWriter output)
        {
            object addIn = Activator.CreateInstance(Type.GetType(addInType, true));
            AddInHost host = new AddInHost(new HostControl(output));
            ((IAddInModule)addIn).Initialize(new Hashtable(), new Hashtable { { "Context", "" } });
            Thread launch = new Thread(() => ((IAddInEntryPoint)addIn).Launch(host));
            launch.Start();
            output.WriteLine("{0} started; answer a dialog with ok, cancel, yes or no, end with quit.", addInType);

            string line;
            while ((line = input.ReadLine()) != null && (line = line.Trim()) != "quit")
            {
                if (line.Length > 0)
                    host.HostControl.Answer(line);
            }
            ((IAddInModule)addIn).Uninitialize();
            output.WriteLine("{0} uninitialized.", addInType);
            return launch;
        }
    }
}
