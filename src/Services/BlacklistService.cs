/*
 * Stores blacklisted IDs in a comma-separated text file and keeps a copy in an in-memory
 * dictionary. InitializeBlacklist must run first: it builds the file path from the configured
 * folder and creates an empty file if none exists. LoadAsync then replaces the dictionary with the
 * file's contents. AddItem appends to both the file and the dictionary. All state is static, so
 * every caller shares one path and one dictionary.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using LinkTo.Configuration;
using Serilog;

namespace LinkTo.Services;

public static class BlacklistService
{
    private static string BlacklistFilePath { get; set; } = string.Empty;
    private static readonly ILogger logger = Log.Logger;

    /// <summary>
    /// Maps each ID to the user name in its second field. LoadAsync swaps in a new instance instead
    /// of clearing this one.
    /// </summary>
    private static ConcurrentDictionary<string, string> BlacklistDictionary = new();

    public static void InitializeBlacklist()
    {
        BlacklistFilePath = Path.Combine(App.Config.BlacklistFilePath, ApplicationDefaultSettings.BlacklistFileName);

        if (!File.Exists(BlacklistFilePath))
        {
            try
            {
                File.Create(BlacklistFilePath).Close();
            }
            catch (Exception exc)
            {
                logger.Error(exc, "Error creating blacklist file");
            }
        }
    }

    public static async Task LoadAsync()
    {
        if (!File.Exists(BlacklistFilePath))
        {
            return;
        }

        try
        {
            var lines = await File.ReadAllLinesAsync(BlacklistFilePath);
                
            // Each line needs at least two comma-separated fields. For example, 'X1,alice,' gives
            // key X1 and value alice. A line with no comma, or a repeated first field, throws, and
            // the whole load drops into the catch below.
            BlacklistDictionary = new ConcurrentDictionary<string, string>(lines
                .Select(line => line.Split(','))
                .ToDictionary(line => line[0], line => line[1]));
        }
        catch (Exception exc)
        {
            logger.Error(exc, "Error invalid blacklist file");
            // Clearing the path makes File.Exists fail, so AddItem returns false until
            // InitializeBlacklist runs again.
            BlacklistFilePath = null;
        }
    }

    public static bool IsBlacklisted(string tid)
    {
        return BlacklistDictionary.ContainsKey(tid);
    }

    public static async Task<bool> AddItem(string tid)
    {
        if (!File.Exists(BlacklistFilePath))
        {
            return false;
        }

        try
        {
            if (IsBlacklisted(tid))
            {
                return false;
            }

            using var blacklistFile = File.AppendText(BlacklistFilePath);
            // Writes the three-field form that LoadAsync reads back, with an empty last field.
            await blacklistFile.WriteLineAsync(tid + "," + Environment.UserName + ",");
            blacklistFile.Close();
            BlacklistDictionary.TryAdd(tid, Environment.UserName);
            return true;
        }
        catch (Exception exc)
        {
            logger.Error(exc, "Error writing to the blacklist file");
            return false;
        }
    }
}
