using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using FenraVio.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace FenraVio.Views;

public sealed partial class Form
{
    // Строки поля и заметка, что стоит вместо них: «читаю список…» или ошибка.
    (List<Option> Rows, Control Note) OptionsOf(Node node, Field field)
    {
        if (!field.Dynamic) return (field.GroupBlocks ? Headed(field.Options) : field.Options, null);

        // Чаты от движка зависят от того, из какой папки они взяты:
        // у обоих ключ один, и выбор прежнего списка чужой папке молча навешивал
        // чужие id, а proxy отдавал «чаты не найдены».
        if (node.Id == "ai_backup_import" && field.Display == "ai_chats")
        {
            var place = Folders?.Invoke().Source ?? "";
            // The first visit only records the folder; choices are cleared only when a folder was
            // seen before and differs.
            if (_aiSources.TryGetValue(field.Id, out var seen) && seen != place)
            {
                _values.Choose(field, "");
                _values.Fix("ai_import__ai_plan_token", "");
            }
            _aiSources[field.Id] = place;
        }

        var key = ListKey(node, field);
        if (_lists.TryGet(key, out var got))
        {
            if (got.Message.Length == 0)
            {
                Offer(field, got.Rows);
                return (got.Rows, null);
            }

            var ask = new Button { Classes = { "small" }, Content = Upper(Lang.T("Спросить ещё раз")), Margin = new Thickness(8, 0, 0, 0) };
            // Dropping the cached error lets the rebuild start a new fetch.
            ask.Click += (_, _) => { _lists.Remove(key); _rebuild(); };
            return (got.Rows, new StackPanel { Orientation = Orientation.Horizontal, Children =
            {
                new TextBlock { Classes = { "note", "warn" }, Text = Lang.F("список не получен: {0}", got.Message), TextWrapping = TextWrapping.Wrap, MaxWidth = 620, VerticalAlignment = VerticalAlignment.Center },
                ask,
            } });
        }

        // Only the first call for a key starts a fetch; later rebuilds while it is in flight just
        // show the loading note again.
        if (_asking.Add(key)) _ = Ask(node, field, key);
        return (new List<Option>(), new TextBlock { Classes = { "note" }, Text = Lang.T("читаю список…") });
    }

    // Свежий список выбирает своё значение сам.
    // Перенесённый выбор профиля ждёт, пока список подъедет, и ставится первым;
    // иначе, если у поля нет своего значения по умолчанию, берутся строки,
    // которые источник отметил выбранными.
    void Offer(Field field, List<Option> options)
    {
        // A carried choice is used once and wins over defaults even when the list is empty.
        if (_carried.Remove(field.Id, out var wanted))
        {
            Presets.Land(_values, field, wanted, options);
            return;
        }

        // A field with its own default keeps it; source-marked rows are ignored.
        if (field.Default.ValueKind != System.Text.Json.JsonValueKind.Undefined) return;

        var chosen = options
            .Where(option => option.Default && !option.Header)
            .Select(option => option.Key)
            .ToList();
        if (chosen.Count > 0) _values.Offer(field, string.Join('\n', chosen));
    }

    async Task Ask(Node node, Field field, string key)
    {
        var values = _values.ForDoor(node);
        var (source, target) = Folders?.Invoke() ?? ("", "");
        Asked++;
        // Fetches go through a lane of two, so lists arrive a couple at a time rather than all at once.
        await _lane.WaitAsync();
        (List<Option> Rows, string Message) answer;
        // A key marked fresh is consumed by this request, so only one fetch bypasses the backend
        // cache.
        try { answer = await Door.Options(node.Id, field.Id, values, source, target, _freshLists.Remove(key)); }
        finally { _lane.Release(); }

        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            // The key is released on the UI thread before rebuilding, otherwise the rebuild would
            // see it still in flight and show loading forever.
            _asking.Remove(key);
            _lists.Put(key, answer.Rows, answer.Message, field.CacheSeconds);
            // The answer is applied only if the key still matches, so a list for an older folder
            // or values is cached but never chosen from.
            if (ListKey(node, field) == key) Offer(field, answer.Rows);
            _rebuild();
        });
    }

    static readonly Geometry Tick = Geometry.Parse("M 1.5,5 L 4,7.5 L 8.5,2.5");

    // Порядок блока поля: кнопки профиля и значки — первыми,
    // расширенные настройки — последними, прочее — между ними.
    internal static int Rank(Field field)
        => field.Kind == "profile_buttons" || field.Badges ? 0 : GroupOf(field) == "advanced" ? 2 : 1;
}
