// TEMP PLACEHOLDER (H-app)
using Avalonia.Controls;

namespace FenraVio.Views;

public class EvenRow : StackPanel
{
}
