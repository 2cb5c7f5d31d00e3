/*
 * Turns a raw text reply from the reader into one of three message types: a tag read, device
 * information or a plain acknowledgement. The reply is split into lines and tested against these
 * cases in that order, so a reply holding a tag ID is never treated as device info. A reply that
 * matches no case, or matches one but fails its checks, yields null and a warning in the log.
 */
using System;
using System.Linq;
using LinkTo.Configuration;
using Serilog;

namespace LinkTo.Services;

public class TagReadMessage : IReaderMessage
{
    public string TagId { get; set; } = string.Empty;
}

public class DeviceInfoMessage : IReaderMessage
{
    public string DeviceName { get; set; } = string.Empty;
    public string DeviceVersion { get; set; } = string.Empty;
}

public class Acknowledgement : IReaderMessage;

public class RfidResponseParser : IRfidResponseParser
{
    private readonly IRfidReaderConfiguration _readerConfiguration;
    private readonly ILogger _logger;

    public RfidResponseParser(IRfidReaderConfiguration applicationConfiguration, ILogger logger)
    {
        _readerConfiguration = applicationConfiguration;
        _logger = logger;
    }

    static bool IsValidTagId(string candidateId)
    {
        // A valid ID is exactly 24 characters long and begins with E28011, compared
        // case-sensitively.
        return candidateId.Length == 24 && candidateId.StartsWith("E28011");
    }

    public IReaderMessage? ParseResponse(string response)
    {
        // Splits on carriage returns and strips line feeds. For example, 'OK\r\n' gives 'OK' and
        // an empty line, which the acknowledgement branch accepts.
        var lines = response
            .Split('\r')
            .Select(p => p.Trim('\n'))
            .ToList();
        if (lines.Count == 0)
        {
            return null;
        }

        IReaderMessage? result = null;

        if (lines.Any(p => p.Contains("E28011")))
        {
            // Lines are split again on whitespace, so an ID with other text on the same line is
            // still found.
            var cards = lines
                .SelectMany(p => p.Split())
                .Where(IsValidTagId)
                .ToList();
            if (cards.Count == 0)
            {
                _logger.Warning("No valid tag ids found in response: {Response}", response);
                return null;
            }
            if (cards.Count > 1)
            {
                _logger.Warning("Multiple tag ids found in response: {Response}", response);
                return null;
            }

            var tagId = cards.Single();
            // An empty mask accepts every tag. Otherwise the tag must begin with the mask,
            // ignoring case.
            if (_readerConfiguration.RfidReader.TidMask.Length> 0  && !tagId.StartsWith(_readerConfiguration.RfidReader.TidMask, StringComparison.InvariantCultureIgnoreCase))
            {
                _logger.Warning("Skipping tag {TagId} as it does not match mask {TidMask}", tagId, _readerConfiguration.RfidReader.TidMask);
                return null;
            }

            result = new TagReadMessage { TagId = tagId };
        }
        else if (lines.Any(p => p == "RFID Inc"))
        {
            var idx = lines.IndexOf("RFID Inc");
            // The version must be on the line right after 'RFID Inc', so a reply that ends at that
            // line gives null.
            if (lines.Count < idx + 2)
            {
                return null;
            }

            var deviceInfoMessage = new DeviceInfoMessage
            {
                DeviceName = lines[idx],
                DeviceVersion = lines[idx + 1]
            };
            if (string.IsNullOrWhiteSpace(deviceInfoMessage.DeviceVersion))
            {
                _logger.Warning("Device version is empty in response: {Response}", response);
                return null;
            }

            result = deviceInfoMessage;
        }
        else if (lines.All(p => p.StartsWith("OK") || string.IsNullOrEmpty(p)))
        {
            // Every line must begin with OK or be empty, so an empty reply also counts as an
            // acknowledgement.
            result = new Acknowledgement();
        }

            
        if (result != null)
        {
            _logger.Debug("{Response} => {Message}", response, result.GetType().Name);
        }
        else
        {
            _logger.Warning("Unrecognized reader response {Response}", response);
        }

        return result;
    }
}
