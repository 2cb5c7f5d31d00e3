/*
 * Feeds raw reader replies, made of CRLF-separated lines, to the parser and checks which message
 * comes back, or null when a reply is rejected.
 */
using LinkTo.Configuration;
using LinkTo.Services;
using Serilog;
using Xunit;

namespace TagReaderTray.Tests;

public class RfidResponseParserTests
{
    private const string Tag = "E28011700000020012345678";

    /// <summary>
    /// xUnit builds a fresh test-class instance for each test, so mask changes made in one test
    /// don't carry into another.
    /// </summary>
    private readonly ApplicationConfiguration _config = new();

    /// <summary>
    /// A new parser is built on every call, so config edits made earlier in a test apply to the
    /// next parse.
    /// </summary>
    private IReaderMessage? Parse(string response) => new RfidResponseParser(_config, Log.Logger).ParseResponse(response);

    [Fact]
    public void RepliesGiveTheirMessages()
    {
        DeviceInfoMessage info = Assert.IsType<DeviceInfoMessage>(Parse("OK\r\nRFID Inc\r\nV2.1\r\n"));
        Assert.Equal(("RFID Inc", "V2.1"), (info.DeviceName, info.DeviceVersion));

        Assert.IsType<Acknowledgement>(Parse("OK\r\nOK\r\n"));
        Assert.Equal(Tag, Assert.IsType<TagReadMessage>(Parse($"OK\r\n{Tag}\r\n")).TagId);
    }

    [Fact]
    public void TwoTagsInOneReplyAreDropped()
    {
        Assert.Null(Parse($"{Tag}\r\nE28011700000020087654321\r\n"));
    }

    [Fact]
    public void TagOutsideTheMaskIsDroppedAndAnEmptyMaskLetsItThrough()
    {
        // The tag starts with E2801170, so this mask is expected to reject it.
        _config.RfidReader!.TidMask = "E2801160";
        Assert.Null(Parse($"{Tag}\r\n"));

        _config.RfidReader.TidMask = string.Empty;
        Assert.IsType<TagReadMessage>(Parse($"{Tag}\r\n"));
    }

    [Fact]
    public void UnknownTextGivesNull()
    {
        Assert.Null(Parse("ERROR\r\n"));
    }
}
