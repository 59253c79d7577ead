// Plain stand-in of the Godot 4 engine API, written for this project (headless; see README).
using System;

namespace Godot;

public class AcceptDialog : Window
{
    public new class SignalName : Window.SignalName
    {
        public static readonly StringName Confirmed = "confirmed";
        public static readonly StringName Canceled = "canceled";
    }

    public event Action Confirmed;
    public event Action Canceled;

    public AcceptDialog()
    {
        Visible = false;
        Exclusive = true;
    }

    public string DialogText { get; set; } = "";
    public string OkButtonText { get; set; } = "OK";
}

public class ConfirmationDialog : AcceptDialog
{
    public string CancelButtonText { get; set; } = "Cancel";
}
