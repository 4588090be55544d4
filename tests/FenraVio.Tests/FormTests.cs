/*
 * Tests for the form and its value store, run in a headless Avalonia setup. Each test builds a
 * small one-page catalogue from inline JSON and draws the form the way the window does. It then
 * drives the controls by automation id, through their automation peers or their properties, and
 * reads the results back from the page's Values. Presets.Store is static, so each Drawn call
 * points it at that test's new store. A builder must run again after a change to show the redrawn
 * controls. Tests marked Fact check ValueStore, ListMemory and Option with no controls at all.
 */
using System.Text.Json;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using FenraVio.Core;
using FenraVio.Views;
using Xunit;

namespace FenraVio.Tests;

/// <summary>
/// Tests marked AvaloniaFact run on the headless UI thread, because they create controls. The
/// others touch only the store or plain objects.
/// </summary>
public class FormTests
{
    /// <summary>A catalogue of one page ("p", in section "s") whose one card holds these operations.</summary>
    static Described Catalogue(string operations) => Described.Parse(
        """{"layout":{"shared":["shared"],"sections":[{"id":"s","pages":[{"id":"p","cards":[{"id":"c","operations":""" + operations + "}]}]}]}}");

    /// <summary>
    /// Wraps the fields in the one operation "op" and returns that operation's node, whose Page is
    /// "p". For example, Operation("[]") gives a node with no fields.
    /// </summary>
    static Node Operation(string fields) => Catalogue("""[{"id":"op","fields":""" + fields + "}]").Operations().First();

    /// <summary>The page's form as the window makes it, with the presets reaching the same store.</summary>
    static (Form Form, Values Values, Func<Control> Build, Func<int> Rebuilt) Drawn(Node node)
    {
        // A new store for each drawing, so no test sees another test's values.
        var store = new ValueStore();
        // Preset buttons write through this static property. The latest Drawn call decides which
        // store they reach.
        Presets.Store = store;
        var values = store.Open(node.Page);
        // Counts the times the form asks for a redraw. The fourth item of the tuple reads it, so a
        // test can check that a change asked for exactly one.
        var rebuilt = 0;
        var form = new Form(values, () => rebuilt++);
        return (form, values, () =>
        {
            // Each call of the builder runs Forget and then Build. Tests call it again after a
            // change, because the earlier controls do not show the new state.
            form.Forget();
            var panel = form.Build(node, out var bands);
            // When Build also hands back bands, they are stacked above the panel, so Find and Has
            // search both.
            return bands is null ? panel : new StackPanel { Children = { bands, panel } };
        }, () => rebuilt);
    }

    /// <summary>
    /// Takes the first logical descendant of type T whose automation id matches. It fails with the
    /// missing id in the message, so a broken test names the control it wanted.
    /// </summary>
    static T Find<T>(Control root, string id) where T : Control =>
        root.GetLogicalDescendants().OfType<T>().FirstOrDefault(control => AutomationProperties.GetAutomationId(control) == id)
        ?? throw new Xunit.Sdk.XunitException("no control " + id);

    /// <summary>
    /// The form of Find that never throws. The visibility tests use it to check that a control is
    /// absent.
    /// </summary>
    static bool Has(Control root, string id) => root.GetLogicalDescendants().OfType<Control>().Any(control => AutomationProperties.GetAutomationId(control) == id);

    /// <summary>Presses a button the way assistive technology does: a click, with the toggle a toggle button makes.</summary>
    static void Press(Control control)
    {
        // A control whose peer offers neither toggling nor invoking ends in an exception from the
        // cast below, which fails the test.
        var peer = ControlAutomationPeer.CreatePeerForElement(control);
        if (peer is IToggleProvider toggle) toggle.Toggle();
        else ((IInvokeProvider)peer).Invoke();
    }

    [AvaloniaFact]
    public void Every_known_kind_is_drawn_and_its_control_writes_the_store()
    {
        // One field of each kind, including a toggle group that targets "apps" and a profile that
        // sets "name".
        var node = Operation("""
        [
          {"id":"flag","kind":"checkbox","label":"Flag"},
          {"id":"apps","kind":"checkboxes","options":[{"value":"a","label":"A"},{"value":"b","label":"B"},{"value":"c","label":"C"}]},
          {"id":"many","kind":"multiselect","options":[{"value":"x","label":"X"},{"value":"y","label":"Y"}]},
          {"id":"mode","kind":"radio","options":[{"value":"one","label":"One"},{"value":"two","label":"Two"}]},
          {"id":"size","kind":"select","view":"dropdown","options":[{"value":"s","label":"Small"},{"value":"l","label":"Large"}]},
          {"id":"tab","kind":"tabs","options":[{"value":"t1","label":"T1"},{"value":"t2","label":"T2"}]},
          {"id":"count","kind":"number","min":1,"max":10,"default":2},
          {"id":"name","kind":"text"},
          {"id":"notes","kind":"textarea","rows":3},
          {"id":"md","kind":"markdown_editor"},
          {"id":"secret","kind":"password"},
          {"id":"dir","kind":"folder"},
          {"id":"doc","kind":"file","extensions":["txt"]},
          {"id":"any","kind":"path"},
          {"id":"login","kind":"smb_login_cache"},
          {"id":"facts","kind":"info_badges","options":[{"value":"f","label":"Fact one","tone":"latest"}]},
          {"id":"profile","kind":"profile_buttons","presets":[{"id":"bob","values":{"name":"Bob"}}]},
          {"id":"groups","kind":"toggle_buttons","target":"apps","options":[{"value":"ab","label":"A+B","apps":["a","b"]}]}
        ]
        """);
        // Compares the sorted distinct kinds with FieldKinds.Known. Adding a kind to Known fails
        // this test until a field of that kind is added above.
        Assert.Equal(FieldKinds.Known.Order(), node.Fields.Select(field => field.Kind).Distinct().Order());
        var (form, values, build, _) = Drawn(node);
        var root = build();
        // An empty Unknown means every kind was matched by a drawing.
        Assert.Empty(form.Unknown);
        // The screen keeps the fields' order: the radio that follows the lists is drawn below them.
        var order = root.GetLogicalDescendants().OfType<Control>().Select(AutomationProperties.GetAutomationId).ToList();
        // Ids come out in logical order, so the last option of "many" must come before the first
        // option of "mode".
        Assert.True(order.IndexOf("field_many_y") < order.IndexOf("field_mode_one"));

        Press(Find<Control>(root, "field_flag"));
        Press(Find<Control>(root, "field_apps_c"));
        Press(Find<Control>(root, "field_many_y"));
        Press(Find<Control>(root, "field_mode_two"));
        Press(Find<Control>(root, "field_tab_t2"));
        // Setting Value directly writes the store without a dispatcher run. Only the text boxes
        // below need RunJobs.
        Find<NumericUpDown>(root, "field_count").Value = 7;
        Find<TextBox>(root, "field_name").Text = "Ann";
        Find<TextBox>(root, "field_notes").Text = "one\ntwo";
        Find<TextBox>(root, "field_md").Text = "# md";
        Find<TextBox>(root, "field_secret").Text = "pw";
        Find<TextBox>(root, "field_dir").Text = "/in";
        Find<TextBox>(root, "field_doc").Text = "/in/a.txt";
        Find<TextBox>(root, "field_any").Text = "/in/b";
        // The login box has its own id, not the field_ form. The typed name comes back as
        // "computer_manual" inside the login value's JSON.
        Find<TextBox>(root, "smb_computer_login").Text = "PC1";
        // A text box tells of its change once the dispatcher runs.
        Dispatcher.UIThread.RunJobs();
        // The group's apps a and b are added to the c already ticked, which gives a, b and c.
        Press(Find<Control>(root, "field_groups_ab"));
        // Pressed after the text boxes settle, the profile overwrites "Ann" with "Bob" in both the
        // store and the box.
        Press(Find<Control>(root, "set_profile_bob"));

        Assert.Equal("true", values.Get("flag"));
        Assert.Equal(["a", "b", "c"], values.Picked(node.Fields[1]).Order());
        Assert.Equal("y", values.Get("many"));
        Assert.Equal("two", values.Get("mode"));
        Assert.Equal("t2", values.Get("tab"));
        Assert.Equal("7", values.Get("count"));
        Assert.Equal("Bob", values.Get("name"));
        Assert.Equal("Bob", Find<TextBox>(root, "field_name").Text);
        Assert.Equal("one\ntwo", values.Get("notes"));
        Assert.Equal("# md", values.Get("md"));
        Assert.Equal("pw", values.Get("secret"));
        Assert.Equal(["/in", "/in/a.txt", "/in/b"], new[] { values.Get("dir"), values.Get("doc"), values.Get("any") });
        Assert.Contains("\"computer_manual\":\"PC1\"", values.Get("login"));
        Assert.True(Find<Control>(root, "field_groups_ab") is Avalonia.Controls.Primitives.ToggleButton { IsChecked: true });
        // With nothing chosen for "size", the dropdown's face shows the first option's label.
        Assert.Equal("Small", Find<Button>(root, "field_size").GetLogicalDescendants().OfType<TextBlock>().First().Text);
        Assert.Contains(root.GetLogicalDescendants().OfType<TextBlock>(), text => text.Text == "Fact one");
    }

    [AvaloniaFact]
    public async Task A_dynamic_list_is_asked_for_its_dependencies_and_folders_and_a_failure_can_be_asked_again()
    {
        // The stand-in knows no operation "op", so every answer is a failure with its reason.
        var node = Operation("""
        [
          {"id":"kind","kind":"text"},
          {"id":"list","kind":"checkboxes","options_source":"files","depends_on":["kind"]}
        ]
        """);
        var (form, values, build, rebuilt) = Drawn(node);
        // The lambda below captures this local, so assigning "/b" later changes what Folders
        // returns.
        var folder = "/a";
        form.Folders = () => (folder, "");
        async Task Answered()
        {
            // Polls every 50 ms for at most 600 rounds, which is about 30 seconds, until the form
            // stops asking.
            for (var i = 0; i < 600 && form.Asking; i++) await Task.Delay(50);
            Assert.False(form.Asking);
        }

        var root = build();
        // While the request is running, the list shows the translated reading text.
        Assert.Contains(root.GetLogicalDescendants().OfType<TextBlock>(), text => text.Text == Lang.T("читаю список…"));
        await Answered();
        // The answer arrives after the build, so the form must ask for a redraw to show it.
        Assert.True(rebuilt() > 0);
        root = build();
        Assert.Equal(1, form.Asked);
        // The reason varies, so only the prefix of the filled template is matched.
        Assert.Contains(root.GetLogicalDescendants().OfType<TextBlock>(), text => text.Text?.StartsWith(Lang.F("список не получен: {0}", "")) == true);
        // The retry button's content is its translated label in capitals.
        var again = root.GetLogicalDescendants().OfType<Button>().Single(button => Equals(button.Content, Lang.T("Спросить ещё раз").ToUpper()));

        // Each build that follows a trigger is counted. The retry makes 2, refresh makes 3, a new
        // dependency value makes 4 and a new folder makes 5.
        Press(again);
        build();
        Assert.Equal(2, form.Asked);
        await Answered();
        Press(Find<Button>(build(), "refresh_list"));
        build();
        Assert.Equal(3, form.Asked);
        await Answered();

        // Changing the field in depends_on makes the next build ask again.
        values.Set(node.Fields[0], "photos");
        build();
        Assert.Equal(4, form.Asked);
        await Answered();
        folder = "/b";
        build();
        Assert.Equal(5, form.Asked);
        await Answered();
        // A build with no change in dependency or folder does not ask, so the count stays at 5.
        build();
        Assert.Equal(5, form.Asked);
    }

    [AvaloniaFact]
    public void Visibility_conditions_hide_and_show_fields_at_once()
    {
        var node = Operation("""
        [
          {"id":"mode","kind":"radio","options":[{"value":"a"},{"value":"b"},{"value":"c"}]},
          {"id":"extra","kind":"text","visible_when":{"mode":["b","c"]}},
          {"id":"plain","kind":"text","hidden_when":{"mode":"c"}}
        ]
        """);
        // "extra" needs mode b or c, and "plain" hides on c. With no mode chosen, only "plain"
        // shows.
        var (_, values, build, rebuilt) = Drawn(node);
        var root = build();
        Assert.False(Has(root, "field_extra"));
        Assert.True(Has(root, "field_plain"));

        // A press through the UI asks for exactly one redraw.
        Press(Find<Control>(root, "field_mode_b"));
        Assert.Equal(1, rebuilt());
        root = build();
        Assert.True(Has(root, "field_extra"));
        Assert.True(Has(root, "field_plain"));

        // A value written straight to the store has the same effect once the form is built again.
        values.Set(node.Fields[0], "c");
        root = build();
        Assert.True(Has(root, "field_extra"));
        Assert.False(Has(root, "field_plain"));
    }

    [Fact]
    public void A_parent_change_clears_its_dependants_unless_they_keep_their_selection()
    {
        var node = Operation("""
        [
          {"id":"parent","kind":"text"},
          {"id":"child","kind":"text","depends_on":["parent"]},
          {"id":"kept","kind":"text","depends_on":["parent"],"preserve_selection":true}
        ]
        """);
        // Only a store, with no form. The dependency rules live in Values itself.
        var values = new ValueStore().Open(node.Page);
        // Both dependants are set before subscribing, so these writes are not recorded in told.
        values.Set(node.Fields[1], "x");
        values.Set(node.Fields[2], "y");
        var told = new List<string>();
        values.Changed += told.Add;

        // The dependant is cleared and announced before the parent. "kept" is neither cleared nor
        // announced.
        values.Set(node.Fields[0], "new");

        Assert.Equal("", values.Get("child"));
        Assert.Equal("y", values.Get("kept"));
        Assert.Equal(["child", "parent"], told);
    }

    [Fact]
    public void Shared_ids_are_one_value_across_pages_and_the_rest_stay_per_page()
    {
        var described = Described.Parse("""
        {"layout":{"shared":["who"],"sections":[{"id":"s","pages":[
          {"id":"p1","cards":[{"id":"c","operations":[{"id":"o1","fields":[{"id":"who","kind":"text"},{"id":"own","kind":"text"}]}]}]},
          {"id":"p2","cards":[{"id":"c","operations":[{"id":"o2","fields":[{"id":"who","kind":"text"},{"id":"own","kind":"text"}]}]}]}]}]}}
        """);
        // Ids listed as shared hold one value across pages. Every other id belongs to a single
        // page.
        var store = new ValueStore(described.Layout.Shared);
        var pages = described.Layout.Sections[0].Pages;
        var (one, two) = (store.Open(pages[0]), store.Open(pages[1]));
        var heard = new List<string>();
        // Only page two listens, so the only event it hears comes from the shared id.
        two.Changed += heard.Add;

        one.Set(one.Find("who"), "ann");
        one.Set(one.Find("own"), "mine");

        Assert.Equal("ann", two.Get("who"));
        // "own" written on page one stays empty on page two and raises nothing there.
        Assert.Equal("", two.Get("own"));
        Assert.Equal(["who"], heard);
    }

    [Fact]
    public void The_door_gets_typed_values_and_skips_what_holds_nothing()
    {
        var node = Operation("""
        [
          {"id":"on","kind":"checkbox"},
          {"id":"n","kind":"number","default":2},
          {"id":"f","kind":"number"},
          {"id":"list","kind":"checkboxes","options":[{"value":"a"},{"value":"b"}]},
          {"id":"level","kind":"select","options":[{"value":1},{"value":2}]},
          {"id":"routed","kind":"text","route":"elsewhere"},
          {"id":"badges","kind":"info_badges"},
          {"id":"login","kind":"smb_login_cache"}
        ]
        """);
        var values = new ValueStore().Open(node.Page);
        var field = node.Fields.ToDictionary(each => each.Id);
        values.Set(field["on"], "true");
        values.Set(field["f"], "2.5");
        values.Set(field["list"], "a\nb");
        values.Set(field["level"], "2");
        values.Set(field["routed"], "x");
        values.Set(field["login"], """{"id":"pc1|bob","computer":"PC1","user":"bob","user_manual":"ann"}""");

        // ForDoor sends JSON with types. "true" becomes a JSON true, "2.5" a double and "a\nb" an
        // array. The unset "n" sends its default of 2. The select sends 2 as a number because its
        // options are numbers. The login's JSON text becomes an object.
        var sent = JsonDocument.Parse(values.ForDoor(node)).RootElement;
        Assert.Equal(JsonValueKind.True, sent.GetProperty("on").ValueKind);
        Assert.Equal(2, sent.GetProperty("n").GetInt32());
        Assert.Equal(2.5, sent.GetProperty("f").GetDouble());
        Assert.Equal(["a", "b"], sent.GetProperty("list").EnumerateArray().Select(item => item.GetString()));
        Assert.Equal(2, sent.GetProperty("level").GetInt32());
        Assert.Equal("PC1", sent.GetProperty("login").GetProperty("computer").GetString());
        // A field with a route and the badges field are left out of the JSON.
        Assert.False(sent.TryGetProperty("routed", out _));
        Assert.False(sent.TryGetProperty("badges", out _));

        // The extra pair replaces one field's value for this call only, so "list" goes out as just
        // ["b"].
        var one = JsonDocument.Parse(values.ForDoor(node, "list", "b")).RootElement;
        Assert.Equal(["b"], one.GetProperty("list").EnumerateArray().Select(item => item.GetString()));

        // ChangedOf returns strings. Lists are joined with commas, so "a\nb" becomes "a,b". The
        // login becomes the computer and the manual user, "PC1|ann", with "user_manual" chosen
        // over "user".
        var changed = values.ChangedOf(node, "list", "b");
        Assert.Equal("b", changed["list"]);
        Assert.Equal("a,b", values.ChangedOf(node)["list"]);
        Assert.Equal("PC1|ann", changed["login"]);
        // A field that holds only its default, and a routed field, are not listed.
        Assert.False(changed.ContainsKey("n"));
        Assert.False(changed.ContainsKey("routed"));
    }

    [Fact]
    public void Kept_lists_expire_by_their_own_time_and_short_ones_go_after_a_run()
    {
        // A fixed clock, given through Now, makes the expiry exact.
        var now = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        var memory = new ListMemory { Now = () => now };
        // The last argument is a lifetime in seconds. The values here are 10, 0 and 7200.
        memory.Put("short", [], "", 10);
        memory.Put("forever", [], "", 0);
        memory.Put("long", [], "", 7200);

        // Eleven seconds later, only the 10-second entry has expired. A lifetime of 0 never
        // expires by time.
        now = now.AddSeconds(11);
        Assert.True(memory.DropExpired());
        Assert.False(memory.TryGet("short", out _));
        Assert.True(memory.TryGet("forever", out _));

        // A run drops the lifetime-0 entry and keeps the 7200-second one.
        Assert.True(memory.DropAfterRun());
        Assert.False(memory.TryGet("forever", out _));
        Assert.True(memory.TryGet("long", out _));
    }

    [AvaloniaFact]
    public void Ticks_count_and_all_or_none_touch_only_the_cards_in_sight()
    {
        var node = Operation("""
        [{"id":"apps","kind":"checkboxes","filter":true,"default":["zip"],"options":[
          {"value":"zip","label":"7-Zip"},{"value":"ff","label":"Firefox"},{"value":"fz","label":"FileZilla"},{"value":"vlc","label":"VLC"}]}]
        """);
        var (_, values, build, _) = Drawn(node);
        var root = build();
        var count = root.GetLogicalDescendants().OfType<TextBlock>().Single(text => text.Classes.Contains("count"));
        // The count reads picked over total: the default "zip" out of four options.
        Assert.Equal("1 / 4", count.Text);

        // The search text takes effect after RunJobs. "f" leaves Firefox and FileZilla in sight.
        Find<TextBox>(root, "search_apps").Text = "f";
        Dispatcher.UIThread.RunJobs();
        // "All" adds only the two cards in sight to "zip", which gives 3 / 4.
        Press(Find<Button>(root, "all_apps"));
        Assert.Equal(["ff", "fz", "zip"], values.Picked(node.Fields[0]).Order());
        Assert.Equal("3 / 4", count.Text);

        Find<TextBox>(root, "search_apps").Text = "zip";
        Dispatcher.UIThread.RunJobs();
        // With only 7-Zip in sight, "none" removes just "zip" and leaves ff and fz at 2 / 4.
        Press(Find<Button>(root, "none_apps"));
        Assert.Equal(["ff", "fz"], values.Picked(node.Fields[0]).Order());
        Assert.Equal("2 / 4", count.Text);
    }

    [AvaloniaFact]
    public void The_dropdown_lists_keyless_then_pinned_then_the_rest_and_a_row_lands_the_choice()
    {
        // Thirteen options, k1 to k13, with only k9 pinned.
        var options = Enumerable.Range(1, 13).Select(i => $$"""{"value":"k{{i}}","label":"Item {{i}}"{{(i == 9 ? ",\"pinned\":true" : "")}}}""");
        var node = Operation("""[{"id":"pick","kind":"select","options":[""" + string.Join(",", options) + """,{"value":"","label":"Any"},{"value":"__warn","label":"Partly read"}]}]""");
        var field = node.Fields[0];
        var (_, values, build, _) = Drawn(node);
        // The window is shown so the button's flyout can open against it.
        var window = new Window { Content = build() };
        window.Show();
        var button = Find<Button>((Control)window.Content, "field_pick");
        var face = button.GetLogicalDescendants().OfType<TextBlock>().First();
        // With no value stored, the face shows the first listed option.
        Assert.Equal("Item 1", face.Text);

        var flyout = (Flyout)button.Flyout!;
        flyout.ShowAt(button);
        var list = ((Control)flyout.Content!).GetLogicalDescendants().ToList();
        // The row with an empty value comes first, then the pinned k9, then the rest in their
        // order, starting with k1.
        Assert.Equal(["field_pick_", "field_pick_k9", "field_pick_k1"], list.OfType<ListBoxItem>().Take(3).Select(AutomationProperties.GetAutomationId));
        // The "__warn" option is drawn as a text line with the warn class, not as a row to pick.
        Assert.DoesNotContain(list.OfType<ListBoxItem>(), row => AutomationProperties.GetAutomationId(row) == "field_pick___warn");
        Assert.Equal("Partly read", list.OfType<TextBlock>().Single(text => text.Classes.Contains("warn")).Text);

        var row = list.OfType<ListBoxItem>().Single(each => AutomationProperties.GetAutomationId(each) == "field_pick_k9");
        // A left-button pointer release on the row picks it. It sets the value and the face, and
        // it closes the flyout.
        row.RaiseEvent(new PointerReleasedEventArgs(row, new Pointer(Pointer.GetNextFreeId(), PointerType.Mouse, true), window, default,
            0, new PointerPointProperties(), KeyModifiers.None, MouseButton.Left));
        Assert.Equal("k9", values.Get(field));
        Assert.Equal("Item 9", face.Text);
        Assert.False(flyout.IsOpen);
    }

    [AvaloniaFact]
    public void A_preset_sets_its_values_picks_and_toggles_and_its_switch_follows_the_form()
    {
        // A second operation, "turbo", has no fields. Agrees compares a preset against it below.
        var described = Catalogue("""
        [
          {"id":"setup","fields":[
            {"id":"profile","kind":"profile_buttons","presets":[
              {"id":"fast","values":{"level":"3"},"pick":{"apps":"b"},"toggle":{"turbo":true}},
              {"id":"none"}]},
            {"id":"level","kind":"number"},
            {"id":"apps","kind":"checkboxes","default":["a"],"options":[{"value":"a"},{"value":"b"}]},
            {"id":"turbo","kind":"checkbox"}]},
          {"id":"turbo"}
        ]
        """);
        var node = described.Operations().First();
        var (form, values, build, _) = Drawn(node);
        // The form receives the whole catalogue, not just this node.
        form.Catalog = described;
        var root = build();
        // The "none" preset has no values, picks or toggles, and no button is drawn for it.
        Assert.False(Has(root, "set_profile_none"));
        var fast = Find<Avalonia.Controls.Primitives.ToggleButton>(root, "set_profile_fast");
        Assert.False(fast.IsChecked);

        // The preset sets "level", adds "b" to the default "a" and switches "turbo" on.
        Press(fast);

        Assert.Equal("3", values.Get("level"));
        Assert.Equal(["a", "b"], values.Picked(node.Fields[2]).Order());
        Assert.Equal("true", values.Get("turbo"));
        Assert.True(Presets.Agrees(described.Operations().Last(), node.Fields[0].Presets[0]));
        Assert.True(fast.IsChecked);

        // Unticking "turbo" makes the form disagree with the preset, so the preset's switch turns
        // off.
        Press(Find<Control>(root, "field_turbo"));
        Assert.False(Presets.Agrees(described.Operations().Last(), node.Fields[0].Presets[0]));
        Assert.False(fast.IsChecked);
    }

    [Fact]
    public void An_option_matches_when_every_typed_word_is_in_its_name_project_or_id()
    {
        // An option that matches on its label, its group or its value.
        var chat = new Option { Label = "Weekly Report draft", Group = "Work", Value = JsonDocument.Parse("\"c-42\"").RootElement };
        Assert.True(chat.Matches(""));
        // Each word must appear somewhere, in any order and any case. Surrounding spaces are
        // ignored.
        Assert.True(chat.Matches("  report  WEEKLY "));
        Assert.True(chat.Matches("draft work"));
        Assert.True(chat.Matches("c-42"));
        // "monthly" appears nowhere, so the match fails even though "report" is found.
        Assert.False(chat.Matches("report monthly"));
    }
}
