// Headless stand-in for the phone platform (the Android renderers' side): what the screen shows and what a finger can reach.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using SkiaSharp.Views.Forms;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Brain.Host
{
    public partial class Phone
    {
        static readonly FieldInfo scopeValues = typeof(NameScope).GetField("_values", BindingFlags.Instance | BindingFlags.NonPublic);

        static bool Same(string a, string b) => a != null && string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

        /// <summary>The element and what is inside it, in order; unless all: visible ones, current tab only, list rows apart.</summary>
        static IEnumerable<Element> Walk(Element e, bool all = false)
        {
            if (e == null || !all && e is VisualElement v && !v.IsVisible) yield break;
            yield return e;
            if (e is ListView) yield break;
            IEnumerable<Element> kids = e is ViewCell vc ? new[] { vc.View }
                : !all && e is MultiPage<Page> mp ? new[] { mp.CurrentPage }
                : e.LogicalChildren;
            foreach (var c in kids.ToList())
                foreach (var d in Walk(c, all)) yield return d;
        }

        /// <summary>x:Names: the name scopes of XAML, and the fields of the app's own pages and views.</summary>
        static Dictionary<object, string> Names(Element root)
        {
            var names = new Dictionary<object, string>();
            foreach (var e in Walk(root, true))
            {
                if (NameScope.GetNameScope(e) is NameScope ns && scopeValues.GetValue(ns) is Dictionary<object, string> d)
                    foreach (var kv in d) names.TryAdd(kv.Key, kv.Value);
                if (e.GetType().Assembly == typeof(App).Assembly)
                    foreach (var f in e.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                        if (typeof(BindableObject).IsAssignableFrom(f.FieldType) && f.GetValue(e) is object o) names.TryAdd(o, f.Name);
            }
            return names;
        }

        static string Text(object e) => e switch
        {
            Label l => l.Text ?? l.FormattedText?.ToString(),
            Button b => b.Text,
            MenuItem m => m.Text,
            Page p => p.Title,
            InputView i => (i as Entry)?.Placeholder ?? (i as Editor)?.Placeholder,
            _ => null
        };

        /// <summary>What a finger can reach on the top page: its views, toolbar items and tabs.</summary>
        IEnumerable<Element> Targets()
        {
            Page p = Page;
            var tabs = p is MultiPage<Page> mp ? mp.Children : Enumerable.Empty<Page>();
            return Walk(p).Skip(1).Concat(p.ToolbarItems).Concat(tabs);
        }

        static bool Tappable(Element e) => e is Button || e is MenuItem || e is Page p && p.Parent is MultiPage<Page>
            || e is View v && v.GestureRecognizers.OfType<TapGestureRecognizer>().Any();

        /// <summary>By x:Name, else by the text shown (case-insensitive).</summary>
        Element Find(string key, Func<Element, bool> kind, IEnumerable<Element> among, Dictionary<object, string> names = null)
        {
            if (string.IsNullOrWhiteSpace(key)) throw new HostError("a name or text is missing");
            var list = among.Where(kind).OrderBy(e => !Tappable(e)).ToList();
            names = names ?? Names(Page);
            return list.FirstOrDefault(e => names.TryGetValue(e, out string n) && Same(n, key))
                ?? list.FirstOrDefault(e => Same(Text(e), key))
                ?? throw new HostError("nothing named or showing " + key + " here");
        }

        static void Usable(Element e)
        {
            // A disabled or input-transparent element, or one inside such a parent, gives a
            // HostError here, where on the phone the touch just does not act on it.
            for (var x = e; x != null; x = x.Parent)
                if (x is VisualElement v && (!v.IsEnabled || v.InputTransparent) || x is MenuItem m && !m.IsEnabled)
                    throw new HostError((Text(e) ?? e.GetType().Name) + " is disabled");
        }

        /// <summary>A finger on a view reaches the nearest tappable one around it.</summary>
        static void Tap(Element e)
        {
            var x = e;
            while (!Tappable(x) && x.Parent != null && !(x is Page) && !(x is Cell)) x = x.Parent;
            if (!Tappable(x)) throw new HostError((Text(e) ?? e.GetType().Name) + " is not tappable");
            e = x;
            Usable(e);
            switch (e)
            {
                // A tapped button gets only Clicked and its command, not the Pressed and Released
                // that a touch through the Android renderer also raises.
                case Button b: b.SendClicked(); break;
                case MenuItem m: ((IMenuItemController)m).Activate(); break;
                case Page p: ((MultiPage<Page>)p.Parent).CurrentPage = p; break;
                case View v: foreach (var g in v.GestureRecognizers.OfType<TapGestureRecognizer>().ToList()) g.SendTapped(v); break;
            }
        }

        class ListRow { public ListView List; public int Index; public Cell Cell; }

        /// <summary>The rows of the visible lists of the top page, numbered across lists.</summary>
        IEnumerable<ListRow> Rows() => Walk(Page).OfType<ListView>().SelectMany(lv =>
        {
            var items = ((ITemplatedItemsView<Cell>)lv).TemplatedItems;
            return Enumerable.Range(0, items.Count).Select(i => new ListRow { List = lv, Index = i, Cell = items[i] });
        });

        ListRow Row(string n) => int.TryParse(n, out int i) ? Rows().ElementAtOrDefault(i) ?? throw new HostError("no row " + n) : throw new HostError("a row number is missing");

        /// <summary>The answers a dialog offers, in order.</summary>
        static IEnumerable<string> Answers(object dialog) => (dialog is AlertArguments a
            ? new[] { a.Accept, a.Cancel }
            : ((ActionSheetArguments)dialog).Buttons.Append(((ActionSheetArguments)dialog).Destruction).Append(((ActionSheetArguments)dialog).Cancel)).Where(s => s != null);

        static string Choices(object dialog) => string.Join(" | ", Answers(dialog));

        /// <summary>The screen as text: new exceptions, the top page, and any alert or action sheet waiting.</summary>
        public string Screen()
        {
            string text = null;
            Ui.Invoke(() => text = ScreenText());
            return text;
        }

        string ScreenText()
        {
            var sb = new StringBuilder();
            lock (Exceptions)
                for (; shownExceptions < Exceptions.Count; shownExceptions++) sb.AppendLine("exception: " + Exceptions[shownExceptions]);
            Page p = Page;
            var names = Names(p);
            string N(object e) => names.TryGetValue(e, out string n) ? " " + n : "";
            sb.AppendLine($"== {p.GetType().Name}{(string.IsNullOrEmpty(p.Title) ? "" : ": " + p.Title)}{(Modals.Count > 0 ? " (modal)" : "")} ==");
            if (p.ToolbarItems.Count > 0) sb.AppendLine("toolbar: " + string.Join(" | ", p.ToolbarItems.Select(t => t.Text.Trim())));
            if (p is MultiPage<Page> mp) sb.AppendLine("tabs: " + string.Join(" | ", mp.Children.Select(c => c == mp.CurrentPage ? "*" + c.Title + "*" : c.Title)));
            var canvases = Walk(p, true).OfType<SKCanvasView>().ToList();
            int row = 0;
            foreach (var e in Walk(p).Skip(1))
            {
                string tap = Tappable(e) ? " (tap)" : "", off = "";
                try { Usable(e); } catch (HostError) { off = " (disabled)"; }
                switch (e)
                {
                    case Label l when N(l) != "" || !string.IsNullOrEmpty(Text(l)): sb.AppendLine($"label{N(l)}{tap}: {Flat(Text(l))}"); break;
                    case Button b: sb.AppendLine($"button{N(b)}{off}: {b.Text ?? (b.ImageSource as FileImageSource)?.File}"); break;
                    case Image i: sb.AppendLine($"image{N(i)}{tap}: {(i.Source as FileImageSource)?.File ?? i.Source?.GetType().Name}"); break;
                    case InputView i: sb.AppendLine($"entry{N(i)}{off} = {Flat(i.Text)}{(string.IsNullOrEmpty(i.Text) && Text(i) != null ? " (" + Text(i) + ")" : "")}"); break;
                    case Switch s: sb.AppendLine($"switch{N(s)}{off} = {(s.IsToggled ? "on" : "off")}"); break;
                    case Picker k: sb.AppendLine($"picker{N(k)}{off} = {(k.SelectedIndex >= 0 ? k.Items[k.SelectedIndex] : "")} [{string.Join(" | ", k.Items)}]"); break;
                    case SKCanvasView c: sb.AppendLine($"canvas{N(c)} #{canvases.IndexOf(c)} ({c.Width}x{c.Height})"); break;
                    case ListView lv:
                        sb.AppendLine($"list{N(lv)}:");
                        var items = ((ITemplatedItemsView<Cell>)lv).TemplatedItems;
                        for (int r = 0; r < items.Count; r++) sb.AppendLine($"  row {row++}: {RowText(items[r])}");
                        break;
                    case View v when tap != "": sb.AppendLine($"area {v.GetType().Name}{N(v)}{tap}"); break;
                }
            }
            foreach (var d in Dialogs)
                sb.AppendLine(d is AlertArguments a ? $"alert: {a.Title} / {Flat(a.Message)} [{Choices(a)}]" : $"action sheet: {((ActionSheetArguments)d).Title} [{Choices(d)}]");
            return sb.ToString();
        }

        static string Flat(string s) => s?.Replace("\r", "").Replace("\n", " / ");

        static string RowText(Cell cell)
        {
            var names = Names(cell);
            var parts = cell is TextCell t ? new[] { t.Text, t.Detail }.Where(s => !string.IsNullOrEmpty(s)).ToList()
                : Walk(cell).Skip(1).Select(e => e switch
                {
                    Label l => Flat(Text(l)),
                    Button b => "[" + b.Text + "]",
                    View v when Tappable(v) => "[" + (names.TryGetValue(v, out string n) ? n : v.GetType().Name) + "]",
                    _ => null
                }).Where(s => !string.IsNullOrEmpty(s)).ToList();
            string actions = cell.ContextActions.Count > 0 ? " {" + string.Join(", ", cell.ContextActions.Select(m => m.Text)) + "}" : "";
            return string.Join(" | ", parts) + actions;
        }
    }
}
