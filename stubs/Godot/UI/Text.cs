// Plain stand-in of the Godot 4 engine API, written for this project (headless; see README).
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace Godot;

public class Label : Control
{
    public string Text { get; set; } = "";
    public TextServer.AutowrapMode AutowrapMode { get; set; }
    public bool ClipText { get; set; }
    public HorizontalAlignment HorizontalAlignment { get; set; }
    public VerticalAlignment VerticalAlignment { get; set; }
    public int MaxLinesVisible { get; set; } = -1;
    public TextServer.OverrunBehavior TextOverrunBehavior { get; set; }

    public Label()
    {
        MouseFilter = MouseFilterEnum.Ignore;
    }
}

public class LineEdit : Control
{
    public new class SignalName : Control.SignalName
    {
        public static readonly StringName TextChanged = "text_changed";
        public static readonly StringName TextSubmitted = "text_submitted";
    }

    public delegate void TextChangedEventHandler(string newText);
    public delegate void TextSubmittedEventHandler(string newText);

    public event TextChangedEventHandler TextChanged;
    public event TextSubmittedEventHandler TextSubmitted;

    private string _text = "";
    private int _maxLength;
    private int _caretColumn;

    public LineEdit()
    {
        FocusMode = FocusModeEnum.All;
    }

    public string Text
    {
        get => _text;
        set
        {
            value ??= "";
            _text = _maxLength > 0 && value.Length > _maxLength ? value.Substring(0, _maxLength) : value;
            _caretColumn = 0;
            Selection = (0, 0);
        }
    }

    public int MaxLength
    {
        get => _maxLength;
        set
        {
            if (value < 0)
            {
                GD.PushError("LineEdit.MaxLength cannot be negative.");
                return;
            }
            _maxLength = value;
            Text = _text;
        }
    }

    public int CaretColumn
    {
        get => _caretColumn;
        set => _caretColumn = Math.Clamp(value, 0, _text.Length);
    }

    public bool Editable { get; set; } = true;
    public string PlaceholderText { get; set; } = "";
    public HorizontalAlignment Alignment { get; set; }
    internal (int From, int To) Selection { get; private set; }

    public void SelectAll() => Selection = (0, _text.Length);

    public void Clear()
    {
        Text = "";
        EmitSignal(SignalName.TextChanged, _text);
    }
}

public class TextEdit : Control
{
    public new class SignalName : Control.SignalName
    {
        public static readonly StringName TextChanged = "text_changed";
    }

    public enum LineWrappingMode : long
    {
        None = 0,
        Boundary = 1,
    }

    public event Action TextChanged;

    private string _text = "";
    private int _caretLine;
    private int _caretColumn;

    public TextEdit()
    {
        FocusMode = FocusModeEnum.All;
    }

    public string Text
    {
        get => _text;
        set
        {
            _text = value ?? "";
            _caretLine = _caretColumn = 0;
        }
    }

    public string PlaceholderText { get; set; } = "";
    public LineWrappingMode WrapMode { get; set; }

    private string[] Lines => _text.Split('\n');

    public int GetLineCount() => Lines.Length;

    public string GetLine(int line)
    {
        var lines = Lines;
        if (line < 0 || line >= lines.Length)
        {
            GD.PushError($"TextEdit.GetLine: line {line} out of range.");
            return "";
        }
        return lines[line];
    }

    public void SetCaretLine(int line, bool adjustViewport = true, bool canBeHidden = true, int wrapIndex = 0, int caretIndex = 0)
    {
        var lines = Lines;
        _caretLine = Math.Clamp(line, 0, lines.Length - 1);
        _caretColumn = Math.Min(_caretColumn, lines[_caretLine].Length);
    }

    /// <summary>
    /// adjustViewport and caretIndex are ignored in this stub; Godot scrolls to the caret and moves
    /// the caret that caretIndex names.
    /// </summary>
    public void SetCaretColumn(int column, bool adjustViewport = true, int caretIndex = 0)
    {
        _caretColumn = Math.Clamp(column, 0, Lines[_caretLine].Length);
    }
}

public class RichTextLabel : Control
{
    public new class SignalName : Control.SignalName
    {
        public static readonly StringName MetaClicked = "meta_clicked";
    }

    public delegate void MetaClickedEventHandler(Variant meta);

    public event MetaClickedEventHandler MetaClicked;

    private static readonly Regex Tag = new(
        @"\[img[^\]]*\][^\[]*\[/img\]|\[(lb|rb|br)\]|\[/?(b|i|u|s|code|char|p|center|left|right|fill|indent|url|hint|img|font|font_size|opentype_features|lang|color|bgcolor|fgcolor|outline_size|outline_color|table|cell|ul|ol|dropcap|wave|tornado|shake|fade|rainbow|pulse)([ =][^\]]*)?\]",
        RegexOptions.Compiled);

    private string _text = "";
    private bool _bbcodeEnabled;
    private readonly StringBuilder _parsed = new();

    public string Text
    {
        get => _text;
        set
        {
            _text = value ?? "";
            Reparse();
        }
    }

    public bool BbcodeEnabled
    {
        get => _bbcodeEnabled;
        set
        {
            if (_bbcodeEnabled == value) return;
            _bbcodeEnabled = value;
            Reparse();
        }
    }

    public TextServer.AutowrapMode AutowrapMode { get; set; } = TextServer.AutowrapMode.WordSmart;
    public bool FitContent { get; set; }
    public bool ScrollActive { get; set; } = true;
    public bool ScrollFollowing { get; set; }

    private void Reparse()
    {
        _parsed.Clear();
        _parsed.Append(_bbcodeEnabled ? StripBbcode(_text) : _text);
    }

    private static string StripBbcode(string bbcode) => Tag.Replace(bbcode, m => m.Groups[1].Value switch
    {
        "lb" => "[",
        "rb" => "]",
        "br" => "\n",
        _ => "",
    });

    public void AppendText(string bbcode) => _parsed.Append(StripBbcode(bbcode ?? ""));

    public void Clear() => _parsed.Clear();

    public string GetParsedText() => _parsed.ToString();
}
