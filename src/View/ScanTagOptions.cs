using LinkTo.Model;

namespace LinkTo.View;

/// <summary>
/// An entry of the scan option list: the combo box selects by Value and shows the text.
/// </summary>
public record ScanTagOptions(TransferMode Value, string Text)
{
    public override string ToString() => Text;
}
