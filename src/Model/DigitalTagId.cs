namespace LinkTo.Model;

/// <summary>
/// A tag id and the time it was scanned.
/// </summary>
public record DigitalTagId(string TagId, DateTime ScanTime);
