/*
 * Immutable pair of a flag value and an optional image, both fixed in the constructor; Image may
 * be null.
 */
using System.Windows.Media;

namespace JalvaTo.Models.Common;

/// <summary>
/// Flag コンボボックスの表示用モデル。値と表示画像を保持する。
/// </summary>
public class FlagOptionItem
{
    public string Value { get; }
    public ImageSource? Image { get; }

    public FlagOptionItem(string value, ImageSource? image)
    {
        Value = value;
        Image = image;
    }
}
