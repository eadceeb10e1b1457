// The phone's screen as text, and the touches the host's commands make on it.
using System.Collections;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Acr.UserDialogs;
using Xamarin.Forms;

namespace Quavefen.Host
{
    /// <summary>Reads what the user sees (the top page, its views, list items, the open dialog) and acts on it by text.</summary>
    public static class Screen
    {
        /// <summary>
        /// Pairs each screen line with the element that produced it, so Find and Tap can go from
        /// matched text back to a view to act on.
        /// </summary>
        sealed record Line(Element Element, string Text);

        /// <summary>
        /// Holds the view built for each list item, keyed weakly by the item object. Item reuses a
        /// view only while its Parent is still the same list, so repeated screen reads keep the
        /// same view instance instead of building a new one each time.
        /// </summary>
        static readonly ConditionalWeakTable<object, View> items = new();

        /// <summary>
        /// Null when the dialog service is not the text-based one, so every use goes through ?. and
        /// the screen then simply shows no loading or dialog lines.
        /// </summary>
        static TextDialogs Dialogs => UserDialogs.Instance as TextDialogs;

        /// <summary>The top modal page, else the main page.</summary>
        static Page Root
        {
            get
            {
                // The last modal pushed is on top, so it wins over MainPage. With no current
                // application both are null, and Lines then returns an empty list.
                var modals = Application.Current?.NavigationProxy.ModalStack;
                return modals?.Count > 0 ? modals[^1] : Application.Current?.MainPage;
            }
        }

        /// <summary>The page the user sees: through navigation pages, and the flyout when it is open.</summary>
        static Page Shown(Page page) => page switch
        {
            FlyoutPage f => Shown(f.IsPresented ? f.Flyout : f.Detail),
            IPageContainer<Page> c => Shown(c.CurrentPage),
            _ => page
        };

        /// <summary>
        /// Follows the same container chain as Shown but stops at the flyout page itself, so
        /// callers can read or set IsPresented even while the flyout is the page shown. It returns
        /// null when there is none.
        /// </summary>
        static FlyoutPage Flyout(Page page) => page switch
        {
            FlyoutPage f => f,
            IPageContainer<Page> c => Flyout(c.CurrentPage),
            _ => null
        };

        /// <summary>The screen as text.</summary>
        public static string Text()
        {
            // The page lines come first, then the loading text and the open dialog, each on its
            // own line marked "--". Program compares successive results of this string to tell
            // when the screen has changed.
            var text = string.Join(Environment.NewLine, Lines().Select(l => l.Text));
            var dialogs = Dialogs;
            if (dialogs?.Loading != null)
                text += Environment.NewLine + "-- " + dialogs.Loading + "...";
            if (dialogs?.Open != null)
                text += Environment.NewLine + "-- dialog: " + dialogs.Open;
            return text;
        }

        static List<Line> Lines()
        {
            var lines = new List<Line>();
            var page = Shown(Root);
            if (page == null)
                return lines;
            // A blank title falls back to the page's type name. The title line gains " (menu)"
            // while the flyout is open, and toolbar items are listed in brackets before the page's
            // children are walked.
            var title = string.IsNullOrWhiteSpace(page.Title) ? page.GetType().Name : page.Title.Trim();
            lines.Add(new Line(page, "== " + title + (Flyout(Root)?.IsPresented == true ? " (menu)" : "") + " =="));
            lines.AddRange(page.ToolbarItems.Select(t => new Line(t, "[" + t.Text + "]")));
            foreach (var child in page.LogicalChildren)
                Walk(child, "", lines);
            return lines;
        }

        static void Walk(Element element, string indent, List<Line> lines)
        {
            // Returning here also skips the children, so an invisible element hides its whole
            // subtree.
            if (element is VisualElement { IsVisible: false })
                return;
            // The number this element gets if it is an entry or editor: one more than the inputs
            // already listed, so numbering starts at 1 and follows screen order. Type picks inputs
            // by number in the same order. For example, after two entries a third shows as [entry
            // 3].
            var inputs = lines.Count(l => l.Element is InputView) + 1;
            // Only these view types produce a line of their own; every other element gives null
            // and shows only through its children. A password entry shows one star per character.
            var text = element switch
            {
                Label l => l.Text ?? l.FormattedText?.ToString(),
                Button b => "[" + b.Text + "]" + (b.IsEnabled ? "" : " (disabled)"),
                Entry e => $"[entry {inputs}] {e.Placeholder}: {(e.IsPassword ? new string('*', e.Text?.Length ?? 0) : e.Text)}"
                    + (e is Quavefen.Controls.CustomEntry { IsBorderErrorVisible: true } c ? " (error: " + c.ErrorText + ")" : ""),
                Editor e => $"[editor {inputs}] {e.Placeholder}: {e.Text}",
                WebView { Source: UrlWebViewSource u } => "[web page] " + u.Url,
                Switch s => "[switch " + (s.IsToggled ? "on]" : "off]"),
                ActivityIndicator { IsRunning: true } => "(busy)",
                Image { Source: FileImageSource image } => "(" + Path.GetFileNameWithoutExtension(image.File) + ")",
                _ => null
            };
            // Blank text adds no line, so layouts do not appear as empty rows.
            if (!string.IsNullOrWhiteSpace(text))
                lines.Add(new Line(element, indent + text.Trim()));
            // Charts are read by reflection. An element with a Chart property whose value has an
            // Entries collection gets one indented line per entry, made of its Label and
            // ValueLabel; a missing property prints as empty.
            var chart = element.GetType().GetProperty("Chart")?.GetValue(element);
            if (chart?.GetType().GetProperty("Entries")?.GetValue(chart) is IEnumerable entries)
                foreach (var entry in entries)
                    lines.Add(new Line(element, indent + "  " + string.Join(" ", new[] { "Label", "ValueLabel" }.Select(p => entry.GetType().GetProperty(p)?.GetValue(entry)))));
            // For a list, each item's view is built and walked in place of the list's
            // LogicalChildren. The return below keeps those children from being walked a second
            // time.
            if (element is ItemsView list)
            {
                var any = false;
                foreach (var item in list.ItemsSource ?? Array.Empty<object>())
                {
                    any = true;
                    // Every item gets at least one line, even when its view shows nothing, so it
                    // can still be found and tapped. The item's first line then has its two-space
                    // indent replaced by "* ". With indent "", the line "  Blue" becomes "* Blue".
                    var first = lines.Count;
                    Walk(Item(list, item), indent + "  ", lines);
                    if (lines.Count == first)
                        lines.Add(new Line(Item(list, item), indent + "  "));
                    lines[first] = lines[first] with { Text = indent + "* " + lines[first].Text.Substring(indent.Length + 2) };
                }
                // A string EmptyView is shown only when the source yielded no items; EmptyView
                // values of other kinds give no line.
                if (!any && list.EmptyView is string empty)
                    lines.Add(new Line(list, indent + empty));
                return;
            }
            foreach (var child in element.LogicalChildren)
                Walk(child, indent, lines);
        }

        /// <summary>The view of a list item, made from the list's template (as the list's renderer would).</summary>
        static View Item(ItemsView list, object item)
        {
            // The view comes from the list's template, or from a selector's choice for this item.
            // Without a template, or when the template makes no View, it falls back to a label
            // with the item's text. Setting Parent to the list is what lets Tap select the item.
            if (items.TryGetValue(item, out var view) && view.Parent == list)
                return view;
            var template = list.ItemTemplate is DataTemplateSelector selector ? selector.SelectTemplate(item, list) : list.ItemTemplate;
            view = template?.CreateContent() as View ?? new Label { Text = item?.ToString() };
            view.BindingContext = item;
            view.Parent = list;
            items.AddOrUpdate(item, view);
            return view;
        }

        /// <summary>Runs one command line; returns what happened.</summary>
        public static string Run(string command)
        {
            // The split happens at the first space only, so the argument keeps its inner spaces.
            // "tap Add device" gives the verb "tap" and the argument "Add device". Verbs are
            // matched case-insensitively.
            var parts = command.Trim().Split(' ', 2);
            var arg = parts.Length > 1 ? parts[1].Trim() : "";
            switch (parts[0].ToLowerInvariant())
            {
                case "tap": return Tap(arg);
                case "type": return Type(arg);
                case "answer": return Dialogs?.Open?.Answer(arg) == true ? "answered " + arg : "no open dialog with the button " + arg;
                case "refresh": return Refresh();
                case "back": return Back();
                case "menu":
                    var flyout = Flyout(Root);
                    if (flyout == null)
                        return "no menu here";
                    flyout.IsPresented = true;
                    return "menu opened";
                case "scan":
                    // The scanner stand-in's entry point: its camera sees this code.
                    ZXing.Net.Mobile.Forms.ZXingScannerView.Present(arg);
                    return "scanned " + arg;
                // wait, show and quit appear in this list but are handled by Program before a
                // command reaches Run.
                default: return "commands: tap <text>, type <placeholder or number> <text>, refresh, back, menu, answer <button>, scan <code>, wait <text>, show, quit";
            }
        }

        static Line Find(string text)
        {
            var lines = Lines();
            bool Match(Line l, bool whole) => whole
                ? string.Equals(l.Text.Trim(' ', '*', '[', ']', '(', ')'), text, StringComparison.OrdinalIgnoreCase)
                : l.Text.Contains(text, StringComparison.OrdinalIgnoreCase);
            // Matching is case-insensitive and runs in this order. First, a button whose text
            // equals the query, ignoring spaces, stars, brackets and parentheses at the ends.
            // Next, any line equal to it, then the first line that contains it. A label "Save"
            // loses to a button "[Save]".
            return lines.FirstOrDefault(l => Match(l, true) && l.Element is Button) ?? lines.FirstOrDefault(l => Match(l, true)) ?? lines.FirstOrDefault(l => Match(l, false));
        }

        /// <summary>Taps the view showing this text, or the nearest one around it that takes taps.</summary>
        static string Tap(string text)
        {
            // While a dialog is open, the text goes to the dialog as an answer, and nothing under
            // the dialog can be tapped.
            if (Dialogs?.Open is Dialog dialog)
                return dialog.Answer(text) ? "answered " + text : "a dialog is open: answer it first";
            var line = Find(text);
            if (line == null)
                return "not on screen: " + text;
            // The search climbs from the matched element through its parents up to the page. A tap
            // on a label inside a button or a tappable frame thus reaches the control that handles
            // it, and the first handler ends the search.
            for (var element = line.Element; element != null && element is not Page; element = element.Parent)
            {
                if (element is Button button)
                {
                    if (!button.IsEnabled)
                        return "disabled: " + text;
                    ((IButtonController)button).SendClicked();
                    return "tapped " + button.Text;
                }
                if (element is ToolbarItem tool)
                {
                    ((IMenuItemController)tool).Activate();
                    return "tapped " + tool.Text;
                }
                if (element is View view)
                {
                    // All tap recognizers fire, then a XamEffects tap command runs if it can
                    // execute. The view counts as tapped if either happened; otherwise the climb
                    // goes on to its parent.
                    var taps = view.GestureRecognizers.OfType<TapGestureRecognizer>().ToList();
                    taps.ForEach(t => t.SendTapped(view));
                    if (view.GetValue(XamEffects.Commands.TapProperty) is ICommand command && command.CanExecute(null))
                    {
                        command.Execute(null);
                        return "tapped " + text;
                    }
                    if (taps.Count > 0)
                        return "tapped " + text;
                }
                // A list item's view has the list as Parent, set in Item. Its BindingContext is
                // the item itself, so this selects that item, but only in lists that allow
                // selection.
                if (element.Parent is SelectableItemsView list && list.SelectionMode != SelectionMode.None)
                {
                    list.SelectedItem = element.BindingContext;
                    return "selected " + text;
                }
            }
            return "does not take taps: " + text;
        }

        /// <summary>Types into the entry with this placeholder (or number on screen), replacing its text.</summary>
        static string Type(string arg)
        {
            // Inputs are taken in screen order, so the numbers match those Walk shows.
            var inputs = Lines().Select(l => l.Element).OfType<InputView>().ToList();
            var parts = arg.Split(' ', 2);
            InputView input;
            string text;
            // A numeric first word picks the input by its 1-based number, and out-of-range numbers
            // find nothing. Otherwise the longest placeholder that starts the argument wins. With
            // placeholders "Name" and "Name of device", the argument "Name of device Kitchen"
            // picks the second and types "Kitchen".
            if (int.TryParse(parts[0], out var number))
            {
                input = number >= 1 && number <= inputs.Count ? inputs[number - 1] : null;
                text = parts.Length > 1 ? parts[1] : "";
            }
            else
            {
                input = inputs.Where(i => !string.IsNullOrEmpty(i.Placeholder) && arg.StartsWith(i.Placeholder, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(i => i.Placeholder.Length).FirstOrDefault();
                text = input == null ? "" : arg.Substring(input.Placeholder.Length).Trim();
            }
            if (input == null)
                return "no such entry: " + arg;
            // The whole text is replaced. Setting Text raises TextChanged, so behaviors attached
            // to the entry react as they do to typing.
            input.Text = text;
            return "typed";
        }

        static string Refresh()
        {
            // Takes the first visible RefreshView in depth-first order and sets IsRefreshing on
            // it.
            var view = Descendants(Shown(Root)).OfType<RefreshView>().FirstOrDefault();
            if (view == null)
                return "nothing to refresh here";
            view.IsRefreshing = true;
            return "refreshing";
        }

        /// <summary>
        /// Gives a pre-order list of descendants and skips invisible subtrees entirely.
        /// </summary>
        static IEnumerable<Element> Descendants(Element element) => element == null ? Enumerable.Empty<Element>() :
            element.LogicalChildren.Where(c => c is not VisualElement { IsVisible: false }).SelectMany(c => Descendants(c).Prepend(c));

        /// <summary>The phone's back button: closes the menu, else goes to the page pressed.</summary>
        static string Back()
        {
            if (Dialogs?.Open is Dialog dialog)
            {
                // A null answer cancels the dialog rather than choosing one of its buttons.
                dialog.Answer(null);
                return "dialog cancelled";
            }
            var flyout = Flyout(Root);
            if (flyout?.IsPresented == true)
            {
                flyout.IsPresented = false;
                return "menu closed";
            }
            // True means the page handled the back press. A null Root also yields "back", because
            // null is not equal to false.
            if (Root?.SendBackButtonPressed() != false)
                return "back";
            if (Application.Current.NavigationProxy.ModalStack.Count == 0)
                return "nothing to go back to";
            // Runs only when the page did not handle the back press and a modal is open. The pop
            // is not awaited; it completes while the host keeps pumping the main thread.
            Application.Current.NavigationProxy.PopModalAsync();
            return "back";
        }
    }
}
