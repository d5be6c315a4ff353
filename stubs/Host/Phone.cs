// Headless stand-in for the phone platform (Forms.Init and the Android renderers): starts the app, runs one command at a time, prints the screen.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Brain.Host
{
    class HostError : Exception { public HostError(string message) : base(message) { } }

    /// <summary>The phone: tests and the console drive the app through Start, Run, Drain.</summary>
    public partial class Phone
    {
        /// <summary>
        /// Every page is laid out to this fixed 360 × 640 size when it appears, whereas a phone
        /// takes its size from the display.
        /// </summary>
        public const double Width = 360, Height = 640;
        public const string Help = @"commands:
  tap NAME|TEXT         tap a button, tappable image or label, toolbar item or tab
  row N                 tap list row N
  rowtap N NAME|TEXT    tap a button or tappable view inside list row N
  action N TEXT         choose a context action of list row N
  set NAME TEXT         type TEXT into an entry (empty TEXT clears it)
  toggle NAME on|off    set a switch
  pick NAME INDEX|TEXT  choose in a picker
  answer TEXT           answer the alert or action sheet
  back                  the phone's back button
  wait SECONDS          let time pass (timers run)
  png NAME|N FILE       save a canvas (by name or canvas number) as PNG
  press                 press the simulated Brain's button
  volume                press the phone's volume-up key
  help, quit
";

        /// <summary>Input lines; commands and the answers to file/photo prompts come from here.</summary>
        public readonly BlockingCollection<string> Lines = new BlockingCollection<string>();
        public TextWriter Out = Console.Out;
        public bool EchoInput;
        public UiThread Ui { get; private set; }
        public App App { get; private set; }
        public List<Exception> Exceptions => Ui.Exceptions;
        /// <summary>Alerts and action sheets waiting for an answer (UI thread only).</summary>
        public readonly List<object> Dialogs = new List<object>();
        int shownExceptions;

        /// <summary>Starts the app (in dataFolder if given) and returns the first screen.</summary>
        public string Start(string dataFolder = null)
        {
            // On Linux, .NET takes LocalApplicationData from XDG_DATA_HOME, so this moves
            // DataBase.Folder and the database with it; on the phone the folder belongs to the
            // app.
            if (dataFolder != null) Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.GetFullPath(dataFolder));
            Ui = new UiThread();
            Plugins.Host.Ask = Ask;
            Ui.Invoke(() =>
            {
                Device.PlatformServices = new PlatformServices(Ui, s => Out.WriteLine(s));
                Device.Info = new PhoneInfo();
                Device.SetIdiom(TargetIdiom.Phone);
                DependencyService.RegisterSingleton<ISystemResourcesProvider>(new SystemResources());
                DependencyService.RegisterSingleton<IDeserializer>(new PropertyStore());
                MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, (p, a) => Dialogs.Add(a));
                MessagingCenter.Subscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName, (p, a) => Dialogs.Add(a));
                App = new App();
                App.ModalPushed += (s, e) => { var m = Modals; Disappear(m.Count > 1 ? m[m.Count - 2] : App.MainPage); Appear(e.Modal); };
                App.ModalPopped += (s, e) => { Disappear(e.Modal); var m = Modals; Appear(m.Count > 0 ? m[m.Count - 1] : App.MainPage); };
                if (App.MainPage is NavigationPage np)
                {
                    np.Pushed += (s, e) => { var st = np.Navigation.NavigationStack; if (st.Count > 1) Disappear(st[st.Count - 2]); Appear(e.Page); };
                    np.Popped += (s, e) => { Disappear(e.Page); Appear(np.CurrentPage); };
                    np.PoppedToRoot += (s, e) => { foreach (var p in ((PoppedToRootEventArgs)e).PoppedPages) Disappear(p); Appear(np.CurrentPage); };
                }
                App.SendStart();
                Appear(App.MainPage);
            });
            Drain();
            return Screen();
        }

        /// <summary>Unsubscribes and ends the UI thread.</summary>
        public void Stop()
        {
            MessagingCenter.Unsubscribe<Page, AlertArguments>(this, Page.AlertSignalName);
            MessagingCenter.Unsubscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName);
            Ui.Stop();
        }

        IReadOnlyList<Page> Modals => App.MainPage.Navigation.ModalStack;

        /// <summary>The page on top: the last modal, else the main page; inside a NavigationPage its current page.</summary>
        public Page Page
        {
            get
            {
                Page p = Modals.Count > 0 ? Modals[Modals.Count - 1] : App.MainPage;
                while (p is NavigationPage n) p = n.CurrentPage;
                return p;
            }
        }

        /// <summary>What each renderer does for its element; it lets layout and DisplayAlert work.</summary>
        static void Enable(Element root)
        {
            foreach (var v in Walk(root, true).OfType<VisualElement>()) v.IsPlatformEnabled = true;
        }

        static void Added(object sender, ElementEventArgs e) => Enable(e.Element);

        static void Appear(Page p)
        {
            Enable(p);
            p.DescendantAdded -= Added;
            p.DescendantAdded += Added;
            ((IPageController)p).SendAppearing();
            p.Layout(new Rectangle(0, 0, Width, Height));
        }

        static void Disappear(Page p) => ((IPageController)p).SendDisappearing();

        string Ask(string prompt)
        {
            Out.Write(prompt + "? ");
            Ui.Waiting = true;
            try
            {
                string line = Lines.TryTake(out line, Timeout.Infinite) ? line : null;
                if (EchoInput) Out.WriteLine(line);
                return line;
            }
            finally { Ui.Waiting = false; }
        }

        /// <summary>Waits until the UI thread has nothing left to do right now.</summary>
        public void Drain()
        {
            for (int quiet = 0, i = 0; quiet < 3 && i < 500; i++)
            {
                bool idle = false;
                if (!Ui.Invoke(() => idle = Ui.Pending == 0))
                {
                    lock (Exceptions) Exceptions.Add(new TimeoutException("the UI thread has been busy for a minute"));
                    return;
                }
                quiet = idle ? quiet + 1 : 0;
                Thread.Sleep(10);
            }
        }

        /// <summary>Runs one command line; returns the screen after it, or an error or message line.</summary>
        public string Run(string line)
        {
            string[] w = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) return "";
            string cmd = w[0].ToLowerInvariant(), rest = w.Length > 1 ? w[1].Trim() : "";
            if (cmd == "help") return Help;
            if (cmd == "quit") { Stop(); return ""; }
            if (cmd == "wait")
            {
                if (!double.TryParse(rest, NumberStyles.Float, CultureInfo.InvariantCulture, out double s)) return "error: wait SECONDS\n";
                Thread.Sleep(TimeSpan.FromSeconds(s));
            }
            string message = null;
            Ui.Invoke(() =>
            {
                try { message = Command(cmd, rest); }
                catch (HostError e) { message = "error: " + e.Message; }
            });
            if (message != null) return message + "\n";
            Drain();
            return Screen();
        }

        /// <summary>Runs a command on the UI thread; returns a message instead of the screen, or null.</summary>
        string Command(string cmd, string rest)
        {
            if (Dialogs.Count > 0 && cmd != "answer" && cmd != "back" && cmd != "wait" && cmd != "png") throw new HostError("an alert or action sheet is waiting: answer it or go back");
            string[] a = rest.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            string arg2 = a.Length > 1 ? a[1].Trim() : "";
            switch (cmd)
            {
                case "wait": return null;
                case "tap": Tap(Find(rest, x => true, Targets())); return null;
                case "row": { var r = Row(rest); r.List.NotifyRowTapped(r.Index, null); return null; }
                case "rowtap": { var c = Row(a.FirstOrDefault()).Cell; Tap(Find(arg2, x => true, Walk(c).Skip(1), Names(c))); return null; }
                case "action":
                    {
                        var item = Row(a.FirstOrDefault()).Cell.ContextActions.FirstOrDefault(m => Same(m.Text, arg2)) ?? throw new HostError("no context action " + arg2);
                        ((IMenuItemController)item).Activate();
                        return null;
                    }
                case "set":
                    {
                        var e = (InputView)Find(a.FirstOrDefault(), x => x is InputView, Targets());
                        // The whole text then arrives in one change, while a phone's keyboard
                        // changes Text key by key, so TextChanged fires only once here.
                        Usable(e);
                        ((IElementController)e).SetValueFromRenderer(InputView.TextProperty, arg2);
                        return null;
                    }
                case "toggle":
                    {
                        var s = (Switch)Find(a.FirstOrDefault(), x => x is Switch, Targets());
                        if (arg2 != "on" && arg2 != "off") throw new HostError("toggle NAME on|off");
                        Usable(s);
                        s.IsToggled = arg2 == "on";
                        return null;
                    }
                case "pick":
                    {
                        var p = (Picker)Find(a.FirstOrDefault(), x => x is Picker, Targets());
                        int i = p.Items.ToList().FindIndex(t => Same(t, arg2));
                        if (i < 0 && (!int.TryParse(arg2, out i) || i < 0 || i >= p.Items.Count)) throw new HostError("no choice " + arg2);
                        Usable(p);
                        p.SelectedIndex = i;
                        return null;
                    }
                case "answer": Answer(rest); return null;
                // Back goes first to an open dialog, then to the top modal (popped when it does
                // not handle back), then to the main page. When no page handles it, the host
                // reports an error and stays, unlike Android, which closes the app.
                case "back":
                    if (Dialogs.Count > 0) Dismiss(Dialogs[Dialogs.Count - 1]);
                    else if (Modals.Count > 0) { if (!Modals[Modals.Count - 1].SendBackButtonPressed()) App.MainPage.Navigation.PopModalAsync(); }
                    else if (!App.MainPage.SendBackButtonPressed()) throw new HostError("this is the first page: back would close the app");
                    return null;
                case "png": return Png(a.FirstOrDefault(), arg2);
                case "press": zalnotec.BLE.SimulatedBrain.Current.Press(); return null;
                case "volume": Brain.Dispatcher.OnButtonPressed(new Brain.Dispatcher.ButtonPressedEventArgs { Key = Brain.Dispatcher.ButtonPressedEventArgs.KEYCODE.KEY_VOLUMEUP }); return null;
                default: throw new HostError("unknown command " + cmd + " (help lists them)");
            }
        }

        void Answer(string text)
        {
            object d = Dialogs.LastOrDefault() ?? throw new HostError("no alert or action sheet is waiting");
            if (d is AlertArguments al)
            {
                bool yes = al.Accept != null && Same(al.Accept, text);
                if (!yes && !Same(al.Cancel, text)) throw new HostError("the alert's answers are " + Choices(d));
                Dialogs.Remove(d);
                al.SetResult(yes);
            }
            else
            {
                var sh = (ActionSheetArguments)d;
                string choice = Answers(d).FirstOrDefault(b => Same(b, text)) ?? throw new HostError("the choices are " + Choices(d));
                Dialogs.Remove(d);
                sh.SetResult(choice);
            }
        }

        /// <summary>Back on an open dialog cancels it, as on the phone.</summary>
        void Dismiss(object d)
        {
            Dialogs.Remove(d);
            if (d is AlertArguments al) al.SetResult(false);
            else ((ActionSheetArguments)d).SetResult(null);
        }

        string Png(string key, string file)
        {
            if (file == "") throw new HostError("png NAME|N FILE");
            var canvases = Walk(Page, true).OfType<SKCanvasView>().ToList();
            var names = Names(Page);
            var c = canvases.FirstOrDefault(x => names.TryGetValue(x, out string n) && Same(n, key))
                ?? (int.TryParse(key, out int i) && i >= 0 && i < canvases.Count ? canvases[i] : throw new HostError("no canvas " + key));
            c.InvalidateSurface();
            using (var data = c.Picture.Encode(SKEncodedImageFormat.Png, 100))
                File.WriteAllBytes(file, data.ToArray());
            return $"saved {file} ({c.Picture.Width}x{c.Picture.Height})";
        }
    }
}
