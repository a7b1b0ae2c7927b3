/*
 * User control whose Label dependency property defaults to an empty string rather than null; its
 * content is built from the matching XAML.
 */
using System.Windows;
using System.Windows.Controls;


namespace JalvaTo.Views.Parts;

/// <summary>
/// ラベル付きヘッダー
/// </summary>
public partial class StarHeader : UserControl
{
    /// <summary>
    /// 表示するラベル
    /// </summary>
    public static readonly DependencyProperty LabelProperty =
        DependencyProperty.Register(
            nameof(Label),
            typeof(string),
            typeof(StarHeader),
            new FrameworkPropertyMetadata(string.Empty));

    // --------------------------------------------------
    /// <summary>
    /// 表示するラベル
    /// </summary>
    public string Label
    {
        // Values go through the dependency property, so bindings and styles can set Label.
        get => (string)GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }
    // --------------------------------------------------
    /// <summary>
    /// コンストラクター
    /// </summary>
    public StarHeader()
    {
        // Builds the control's content from its XAML before the control is used.
        InitializeComponent();
    }
    // --------------------------------------------------
}
