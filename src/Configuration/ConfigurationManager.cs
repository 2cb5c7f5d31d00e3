/*
 * Loads the application configuration from a JSON file into a shared ApplicationConfiguration
 * instance, and writes the instance back to disk when it reports a change. MonitorAsync must run
 * first: it makes sure the configuration directory exists, calls Read, and then subscribes to
 * PropertyChanged so that later edits are saved by WriteConfiguration after a quiet period. Read
 * uses a file in the administrator directory in place of the user file when one exists, creates an
 * example file when no file is found, and calls RaiseConfigurationChanged after a successful load.
 * Saving uses a contract resolver that leaves BlacklistFilePath out while it holds the default
 * path.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Serilog;

namespace LinkTo.Configuration
{
    public class ConfigurationManager : IConfigurationManager
    {
        private const string ConfigFilename = "config.json";
        /// <summary>
        /// The caller supplies this instance and keeps sharing it; Read fills it in place and
        /// WriteConfiguration serializes it, so other holders of the same object see loaded values
        /// without getting a new reference.
        /// </summary>
        private readonly ApplicationConfiguration _configuration;

        public ConfigurationManager(ApplicationConfiguration configuration)
        {
            _configuration = configuration;
        }

        public Task MonitorAsync()
        {
            if (!Directory.Exists(ApplicationDefaultSettings.ConfigurationDirectory))
            {
                Directory.CreateDirectory(ApplicationDefaultSettings.ConfigurationDirectory);
            }

            // Read runs before the subscription exists, so property changes made while loading do
            // not schedule a write back to disk.
            Read();

            // Throttle waits for 3 seconds with no further change before passing an event on: five
            // edits one second apart produce one save, 3 seconds after the last edit. Only the
            // top-level object's PropertyChanged is observed here.
            Observable.FromEventPattern<PropertyChangedEventHandler, PropertyChangedEventArgs>(
                          h => _configuration.PropertyChanged += h,
                          h => _configuration.PropertyChanged -= h)
                          .Throttle(TimeSpan.FromSeconds(3))
                          .Select(s => s.EventArgs)
                          .Subscribe(WriteConfiguration);

            // All work above is synchronous, so the returned task is already complete.
            return Task.CompletedTask;
        }

        /// <summary>
        /// The event args are ignored; the whole object is serialized each time.
        /// </summary>
        private void WriteConfiguration(PropertyChangedEventArgs a)
        {
            try
            {
                string json = JsonConvert.SerializeObject(_configuration, SerializerSettings);
                string configFile = Path.Combine(ApplicationDefaultSettings.ConfigurationDirectory,ConfigFilename);
                File.WriteAllText(configFile, json);
                Log.Information("Configuration saved to {Filename}",configFile);
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed, so a failed write does not escape the
                // subscription callback.
                Log.Error(e, "Error updating config file");
            }
        }

        private void Read()
        {
            string configPath = Path.Combine(ApplicationDefaultSettings.ConfigurationDirectory, ConfigFilename);
            var adminConfig = Path.Combine(ApplicationDefaultSettings.AdministratorDirectory, ConfigFilename);

            var logger = Log.Logger.ForContext<ConfigurationManager>();

            try
            {
                bool hasAdminConfig = File.Exists(adminConfig);
                // When the administrator file exists, it is read and the user file is ignored.
                var sourceFile = hasAdminConfig ? adminConfig : configPath;
                logger.Verbose("Reading configuration file {Filename}", sourceFile);
                var configContents = File.ReadAllText(sourceFile);
                logger.Information("Updating configuration file");

                // PopulateObject only assigns members present in the JSON; members missing from
                // the file keep their current values.
                JsonConvert.PopulateObject(configContents, _configuration, hasAdminConfig? AdminDeserializerSettings : UserDeserializerSettings);
                _configuration.RaiseConfigurationChanged();

                logger.Information("Configuration updated {@NewConfiguration}", _configuration);
            }
            catch (FileNotFoundException e)
            {
                logger.Error(e, "Configuration file not found");
                // The example is written to the user path and then read through the same path
                // again, once it is there; if it could not be written, the current values stay.
                if (CreateExampleConfig(configPath)) Read();
            }
            catch (JsonReaderException e)
            {
                // With malformed JSON, the file is left untouched and no change is raised.
                logger.Error(e, "Failed to parse the application configuration file");
            }
            catch (JsonSerializationException e)
            {
                logger.Error(e, "Failed to deserialize file contents into ApplicationConfiguration");
                // Writes the example over the user path even when the administrator file was the
                // source, and does not read it back here.
                CreateExampleConfig(configPath);
            }
        }

        /// <summary>
        /// Builds a fresh instance rather than using the live one. Power 30 is the top of the range
        /// RfidReaderConfiguration clamps to. Returns whether the file was written.
        /// </summary>
        private static bool CreateExampleConfig(string configPath)
        {
            try
            {
                var config = new ApplicationConfiguration()
                {
                    RfidReader = new RfidReaderConfiguration()
                    {
                        Power = 30
                    },
                    OnRead = new OnReadActionSettings()
                    {
                        NamedPipeName = "ChipID"
                    },
                };

                // Uses the same settings as normal saves, so the example is camel-cased and
                // indented.
                string json = JsonConvert.SerializeObject(config, SerializerSettings);
                File.WriteAllText(configPath, json);
                Log.Logger.Information("Created configuration file {Filename}",configPath);
                return true;
            }
            catch (Exception ex)
            {
                Log.Logger.Error(ex,"Unable to create configuration file {Filename}",configPath);
                return false;
            }
        }

        private static JsonSerializerSettings SerializerSettings { get; } = new JsonSerializerSettings
        {
            ContractResolver = new ApplicationConfigurationContractResolver
            {
                NamingStrategy = new CamelCaseNamingStrategy()
            },
            Formatting = Formatting.Indented
        };

        /// <summary>
        /// The camelCase naming here matches the names written by SerializerSettings.
        /// </summary>
        private static JsonSerializerSettings UserDeserializerSettings { get; } = new JsonSerializerSettings
        {
            //this controls how it parses the properties of the file even though the object exists.
            ContractResolver = new DefaultContractResolver
            {
                NamingStrategy = new CamelCaseNamingStrategy()
            },
        };

        private static JsonSerializerSettings AdminDeserializerSettings { get; } = new JsonSerializerSettings
        {
            //this controls how it parses the properties of the file even though the object exists.
            ContractResolver = new DefaultContractResolver
            {
                NamingStrategy = new CamelCaseNamingStrategy(),
            },
            MissingMemberHandling = MissingMemberHandling.Ignore
        };

        /// <summary>
        ///     Provides contract resolution for the serialization of objects in the application configuration
        /// </summary>
        private class ApplicationConfigurationContractResolver : DefaultContractResolver
        {
            protected override JsonProperty CreateProperty(System.Reflection.MemberInfo member, MemberSerialization memberSerialization)
            {
                var property = base.CreateProperty(member, memberSerialization);

                // Only properties declared on ApplicationConfiguration itself are customized; the
                // nested settings types serialize normally.
                if (property.DeclaringType != typeof(ApplicationConfiguration)) return property;


                switch (property.UnderlyingName)
                {
                    case nameof(ApplicationConfiguration.BlacklistFilePath):
                        property.ShouldSerialize = instance =>
                        {
                            // BlacklistFilePath is left out while it equals the default path, so
                            // the saved file only carries it after it has been changed. Reading
                            // such a file leaves the instance's current value in place.
                            return instance is not ApplicationConfiguration config ||
                                   config.BlacklistFilePath != ApplicationDefaultSettings.DefaultBlacklistPath;
                        };
                        break;
                }

                return property;
            }
        }
    }
}
