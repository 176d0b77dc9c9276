namespace EndpointPilot;

/// <summary>
/// The contacts list: group headers and contacts in fixed rows, drawn by the main window.
/// </summary>
internal sealed class ContactListBox : ListBox
{
    public ContactListBox()
    {
        DrawMode = DrawMode.OwnerDrawFixed;
        BorderStyle = BorderStyle.None;
        IntegralHeight = false;
        ItemHeight = 30;
        DoubleBuffered = true;
    }
}
