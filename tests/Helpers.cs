using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using Portal;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>Closes the dialogs an action opens, as a user would, and records the messages it shows.</summary>
    public static class Dialogs
    {
        /// <summary>Runs action; each open form that is not a message box goes to handle, message boxes are recorded and closed.</summary>
        public static List<string> Run(Action action, Action<Form> handle = null)
        {
            var messages = new List<string>();
            var timer = new Timer { Interval = 100 };
            timer.Tick += (sender, e) =>
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                {
                    if (!form.Visible)
                        continue;
                    if (form.GetType().FullName.Contains("MessageBox"))
                    {
                        // Mono's message box keeps its text in this field.
                        messages.Add((string)form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form));
                        form.Close();
                    }
                    else if (handle != null)
                        handle(form);
                }
            };
            timer.Start();
            try
            {
                action();
            }
            finally
            {
                timer.Stop();
                timer.Dispose();
            }
            return messages;
        }

        public static T Control<T>(Form form, string name) where T : Control
        {
            return (T)form.Controls.Find(name, true).Single();
        }
    }

    /// <summary>The portal stand-in on a free port, serving a data folder the test writes.</summary>
    public sealed class PortalRun : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "portal_" + Guid.NewGuid().ToString("N"));
        private readonly PortalServer server;
        public readonly string Url;

        public PortalRun(bool withData = true)
        {
            // Mono's web client resumes on the caller's synchronization context; a WinForms one would
            // wait for the UI thread that waits for the reply, so calls made from forms keep none.
            WindowsFormsSynchronizationContext.AutoInstall = false;
            System.Threading.SynchronizationContext.SetSynchronizationContext(null);
            Directory.CreateDirectory(Folder);
            File.WriteAllText(Path.Combine(Folder, "users.csv"), "mrossi;Segreta1;AZ01\n");
            if (withData)
                File.WriteAllText(Path.Combine(Folder, "HR.hr_dipendenti.csv"),
                    "Matricola:12;Cognome:12;?Reparto:12;DataAssunzione:91;Ore:4\n" +
                    "1001;Rossi;VENDITE;2015-03-01;40\n1002;Verdi;ACQUISTI;2018-09-15;30\n1003;Neri;VENDITE;2020-01-10;40\n");
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            server = new PortalServer(port, Folder);
            server.Start();
            Url = server.Url;
        }

        public void Dispose()
        {
            server.Dispose();
            Directory.Delete(Folder, true);
        }
    }
}
