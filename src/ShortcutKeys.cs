/*
 * Validates and formats keyboard shortcuts stored as one Keys value, where the low bits hold the
 * key code and the high bits hold the Ctrl, Shift and Alt flags. Validation methods return a
 * message fragment or null, and their IsValid wrappers only test for null. Display methods build
 * text such as "Ctrl + Shift + F5". A channel-number switch is described by modifiers alone and is
 * shown with a # placeholder for the key.
 */
using System.Windows.Forms;

namespace PeldaTec;

public static class ShortcutKeys
{
  public static Keys GetKeyCode(Keys shortcut) => shortcut & Keys.KeyCode;

  public static Keys GetModifiers(Keys shortcut) => shortcut & Keys.Modifiers;

  public static bool IsModifierKey(Keys keyCode) =>
    keyCode is Keys.ShiftKey or Keys.ControlKey or Keys.Menu or Keys.LWin or Keys.RWin or Keys.LShiftKey or Keys.RShiftKey or Keys.LControlKey or Keys.RControlKey or Keys.LMenu or Keys.RMenu;

  public static bool IsFunctionKey(Keys keyCode) => keyCode is >= Keys.F1 and <= Keys.F24;

  public static bool HasAllModifiers(Keys currentModifiers, Keys shortcut)
  {
    var required = GetModifiers(shortcut);
    // Extra held modifiers are allowed. With Ctrl+Shift held and Ctrl+K required, (Ctrl|Shift) &
    // Ctrl equals Ctrl, so the check passes.
    return (currentModifiers & required) == required;
  }

  public static string? GetValidationError(Keys shortcut, bool isModifierRequired)
  {
    // Keys.None means no shortcut is assigned, and that is accepted rather than reported as an
    // error.
    if (shortcut == Keys.None)
      return null;

    var keyCode = GetKeyCode(shortcut);
    var modifiers = GetModifiers(shortcut);

    // Catches both a value with only modifier flags and one whose key code is itself a modifier
    // key, such as ControlKey.
    if (keyCode == Keys.None || IsModifierKey(keyCode))
      return "must include a key other than Ctrl, Shift, or Alt.";

    if (isModifierRequired && modifiers == Keys.None)
      return "must include Ctrl, Shift, or Alt.";

    // Shift alone is not enough. Shift+A fails here, while Shift+F3 passes because F3 is a
    // function key.
    if ((modifiers & (Keys.Control | Keys.Alt)) == 0 && !IsFunctionKey(keyCode))
      return "must include Ctrl or Alt unless it uses a function key (F1 to F24).";

    return null;
  }

  public static bool IsValid(Keys shortcut, bool isModifierRequired) =>
    GetValidationError(shortcut, isModifierRequired) is null;

  public static string? GetChannelNumberSwitchValidationError(Keys modifiers)
  {
    // Any key-code bits in the argument are masked off, so only the Ctrl, Shift and Alt flags are
    // judged.
    var keyModifiers = GetModifiers(modifiers);

    if (keyModifiers == Keys.None)
      return "must include Ctrl, Shift, or Alt.";

    // Shift alone has neither the Control nor the Alt bit and fails, while Ctrl+Shift passes.
    var hasStandardModifier = (keyModifiers & (Keys.Control | Keys.Alt)) != 0;
    if (!hasStandardModifier)
      return "must include Ctrl or Alt.";

    return null;
  }

  public static bool IsValidChannelNumberSwitchModifiers(Keys modifiers)
    => GetChannelNumberSwitchValidationError(modifiers) is null;

  public static string ToChannelNumberSwitchDisplayText(Keys modifiers)
  {
    var keyModifiers = GetModifiers(modifiers);

    if (keyModifiers == Keys.None)
      return "None";

    return $"{ToDisplayText(keyModifiers)} + #";
  }

  public static bool TryGetDigit(Keys keyCode, out int digit)
  {
    if (keyCode is >= Keys.D0 and <= Keys.D9)
    {
      // D0 to D9 are consecutive enum values, so D7 minus D0 gives 7. NumPad0 to NumPad9 are
      // consecutive in the same way.
      digit = keyCode - Keys.D0;
      return true;
    }

    if (keyCode is >= Keys.NumPad0 and <= Keys.NumPad9)
    {
      digit = keyCode - Keys.NumPad0;
      return true;
    }

    // -1 marks that there is no digit, so read it only when the method returns true.
    digit = -1;
    return false;
  }

  public static string ToDisplayText(Keys shortcut)
  {
    if (shortcut == Keys.None)
      return "None";

    // Parts are always ordered Ctrl, Shift, Alt, then the key name, whatever order the flags were
    // combined in.
    var parts = new List<string>();
    var modifiers = GetModifiers(shortcut);
    if ((modifiers & Keys.Control) != 0)
      parts.Add("Ctrl");
    if ((modifiers & Keys.Shift) != 0)
      parts.Add("Shift");
    if ((modifiers & Keys.Alt) != 0)
      parts.Add("Alt");

    var keyCode = GetKeyCode(shortcut);
    // A value with only modifiers, as passed by ToModifierDisplayText, yields just the modifier
    // names.
    if (keyCode != Keys.None)
      parts.Add(GetKeyName(keyCode));

    return string.Join(" + ", parts);
  }

  public static string ToModifierDisplayText(Keys shortcut)
  {
    var modifiers = GetModifiers(shortcut);
    return modifiers == Keys.None ? string.Empty : ToDisplayText(modifiers);
  }

  public static string GetKeyName(Keys keyCode)
  {
    if (keyCode is >= Keys.D0 and <= Keys.D9)
      return $"{(char)('0' + (keyCode - Keys.D0))}";

    if (keyCode is >= Keys.NumPad0 and <= Keys.NumPad9)
      return $"Num {(char)('0' + (keyCode - Keys.NumPad0))}";

    // Unmapped keys fall back to the enum name, such as "F5" or "A". Oem5 and OemBackslash both
    // display as a backslash.
    return keyCode switch
    {
      Keys.Return => "Enter",
      Keys.Back => "Backspace",
      Keys.Escape => "Esc",
      Keys.PageUp => "Page Up",
      Keys.PageDown => "Page Down",
      Keys.CapsLock => "Caps Lock",
      Keys.Scroll => "Scroll Lock",
      Keys.NumLock => "Num Lock",
      Keys.PrintScreen => "Print Screen",
      Keys.Insert => "Ins",
      Keys.Delete => "Del",
      Keys.Multiply => "Num *",
      Keys.Add => "Num +",
      Keys.Subtract => "Num -",
      Keys.Divide => "Num /",
      Keys.Decimal => "Num .",
      Keys.OemSemicolon => ";",
      Keys.Oemplus => "=",
      Keys.Oemcomma => ",",
      Keys.OemMinus => "-",
      Keys.OemPeriod => ".",
      Keys.OemQuestion => "/",
      Keys.Oemtilde => "`",
      Keys.OemOpenBrackets => "[",
      Keys.Oem5 => "\\",
      Keys.OemCloseBrackets => "]",
      Keys.OemQuotes => "'",
      Keys.OemBackslash => "\\",
      _ => keyCode.ToString()
    };
  }
}
