using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace XenDpriv
{
    /// <summary>
    /// The agent's clipboard helper in the user's session: "xendpriv.exe pipe secret". Hidden; proves itself
    /// with the secret, sends the clipboard's text whenever it changes, sets the text the agent sends, and
    /// exits when the pipe closes. Lines on the pipe are Base64 text.
    /// </summary>
    static class Program
    {
        static string last;

        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length < 2)
                return 1;
            using (var pipe = new NamedPipeClientStream(".", args[0], PipeDirection.InOut))
            {
                pipe.Connect(10000);
                var writer = new StreamWriter(pipe) { AutoFlush = true };
                writer.WriteLine(args[1]);
                var ui = new Control();
                ui.CreateControl();
                _ = ui.Handle;
                last = Clipboard.ContainsText() ? Clipboard.GetText() : null;
                var watch = new System.Windows.Forms.Timer { Interval = 500 };
                watch.Tick += (sender, e) =>
                {
                    string text = Clipboard.ContainsText() ? Clipboard.GetText() : null;
                    if (string.IsNullOrEmpty(text) || text == last)
                        return;
                    last = text;
                    writer.WriteLine(Convert.ToBase64String(Encoding.UTF8.GetBytes(text)));
                };
                watch.Start();
                new Thread(() =>
                {
                    var reader = new StreamReader(pipe);
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        string text = Encoding.UTF8.GetString(Convert.FromBase64String(line));
                        // Text alone, not converted to other formats: once Mono's X11 clipboard has offered
                        // its serialized formats, it cannot read other programs' text any more.
                        ui.BeginInvoke(new Action(() =>
                        {
                            var data = new DataObject();
                            data.SetData(DataFormats.Text, false, last = text);
                            Clipboard.SetDataObject(data);
                        }));
                    }
                    ui.BeginInvoke(new Action(Application.Exit));
                }) { IsBackground = true }.Start();
                Application.Run();
            }
            return 0;
        }
    }
}
