// TEMP PLACEHOLDER (H-form replaces every member here with the real thing)
using Avalonia.Controls;
using FenraVio.Core;

namespace FenraVio.Views;

public sealed partial class Form
{
    private const double CardSmallLimit = 11.5;
    private Described _catalog = new();
    private string _currentFieldId = "";
    private bool Many(Node node, Field field) => throw new NotImplementedException();
    private Control NumberBox(Field field) => throw new NotImplementedException();
    private Control TextBox(Field field, int rows) => throw new NotImplementedException();
    private Control GroupButtons(Field field) => throw new NotImplementedException();
    private Control Secret(Field field) => throw new NotImplementedException();
    private Control PathBox(Field field) => throw new NotImplementedException();
    private Control Smb(Node node, Field field) => throw new NotImplementedException();
    private Control BadgeRow(Node node, Field field) => throw new NotImplementedException();
    private Button Refresh(Node node, Field field) => throw new NotImplementedException();
    private static List<Option> Headed(List<Option> options) => throw new NotImplementedException();
    private string ListKey(Node node, Field field) => throw new NotImplementedException();
    private Control Line((int start, int columns) row) => throw new NotImplementedException();
}

public static class TempExtensions
{
    extension(Field field)
    {
        public string Value { get => ""; set { } }
        public string EmptyValue { get => ""; set { } }
    }
    extension(Option option)
    {
        public string EmptyText => "";
        public bool Matches(string query) => true;
    }
    extension(Node node)
    {
        public bool Squeeze => false;
    }
}
