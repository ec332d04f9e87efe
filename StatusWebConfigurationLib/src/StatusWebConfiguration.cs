/*
 * Holds a web app's login, tracing and Graph settings as observable properties and persists them
 * as indented JSON under a fixed file name inside a folder chosen by the caller. Each setter
 * raises PropertyChanged only when the value really differs, and raising it marks HasChanges.
 * Loading and saving both clear that flag, so it reports edits made since the last read or write.
 * LoadOrCreateConfiguration either deserializes the file or builds defaults, and SaveConfiguration
 * writes the public properties back.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace StatusWebConfigurationLib
{
    public class StatusWebConfiguration : INotifyPropertyChanged
    {
        /// <summary>
        /// Static, so every instance and both the load and save paths combine this same name with
        /// the folder they are given.
        /// </summary>
        private static string ConfigFileName = "StatusWebConfiguration.json";

        /// <summary>
        /// Kept out of the JSON; OnPropertyChanged sets it, and LoadOrCreateConfiguration and
        /// SaveConfiguration clear it.
        /// </summary>
        [JsonIgnore]
        public bool HasChanges = false;

        private string _TraceFolder;
        private bool _TraceApp;
        private bool _AllowWindowsLogin;
        private bool _AllowEntraIdLogin;
        private string _EntraClientId;
        private string _EntraTenantId;
        private string _GraphClientSecret;
        private string _GraphClientCertThumbprint;
        private bool _EncryptData;

        public string TraceFolder
        {
            get => _TraceFolder;
            set
            {
                // Null and empty count as equal here: assigning "" when the field is null raises
                // no event, leaves the field null and leaves HasChanges unchanged.
                if ((value ?? "") != (_TraceFolder ?? "")) { _TraceFolder = value; OnPropertyChanged(); }
            }
        }
        public bool TraceApp
        {
            get => _TraceApp;
            set
            {
                // Assigning the value already held does nothing, so writing a checkbox back
                // unchanged does not mark the object dirty.
                if (value != _TraceApp) { _TraceApp = value; OnPropertyChanged(); }
            }
        }
        public bool AllowWindowsLogin
        {
            get => _AllowWindowsLogin;
            set
            {
                if (value != _AllowWindowsLogin) { _AllowWindowsLogin = value; OnPropertyChanged(); }
            }
        }
        public bool AllowEntraIdLogin
        {
            get => _AllowEntraIdLogin;
            set
            {
                if (value != _AllowEntraIdLogin) { _AllowEntraIdLogin = value; OnPropertyChanged(); }
            }
        }
        public string EntraClientId
        {
            get => _EntraClientId;
            set
            {
                if ((value ?? "") != (_EntraClientId ?? "")) { _EntraClientId = value; OnPropertyChanged(); }
            }
        }
        public string EntraTenantId
        {
            get => _EntraTenantId;
            set
            {
                if ((value ?? "") != (_EntraTenantId ?? "")) { _EntraTenantId = value; OnPropertyChanged(); }
            }
        }
        /// <summary>
        /// Unlike the other string properties, this one and the next start as "" because their
        /// fields are initialized at the end of the class.
        /// </summary>
        public string EntraRedirectUri
        {
            get => _EntraRedirectUri;
            set
            {
                if ((value ?? "") != (_EntraRedirectUri ?? "")) { _EntraRedirectUri = value; OnPropertyChanged(); }
            }
        }
        public string EntraPostLogoutRedirectUriComplete
        {
            get => _EntraPostLogoutRedirectUriComplete;
            set
            {
                if ((value ?? "") != (_EntraPostLogoutRedirectUriComplete ?? "")) { _EntraPostLogoutRedirectUriComplete = value; OnPropertyChanged(); }
            }
        }
        public string GraphClientSecret
        {
            get => _GraphClientSecret;
            set
            {
                if ((value ?? "") != (_GraphClientSecret ?? "")) { _GraphClientSecret = value; OnPropertyChanged(); }
            }
        }
        public string GraphClientCertThumbprint
        {
            get => _GraphClientCertThumbprint;
            set
            {
                if ((value ?? "") != (_GraphClientCertThumbprint ?? "")) { _GraphClientCertThumbprint = value; OnPropertyChanged(); }
            }
        }
        /// <summary>
        /// When true, the names and folders StatusWebConfig keeps in its own settings are stored
        /// encrypted.
        /// </summary>
        public bool EncryptData
        {
            get => _EncryptData;
            set
            {
                if (value != _EncryptData) { _EncryptData = value; OnPropertyChanged(); }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the setter's property name. The flag is set before the event
        /// fires, so handlers already see HasChanges as true.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            this.HasChanges = true;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        // Loads the configuration or returns an instance with default values if the file does not exist
        public static StatusWebConfiguration LoadOrCreateConfiguration(string ConfigFolder)
        {
            // An empty string is rejected like null, and the exception's parameter name is the
            // class name rather than the argument name.
            if (String.IsNullOrEmpty(ConfigFolder))
            {
                throw new ArgumentNullException("StatusWebConfiguration", "Configuration folder cannot be null or empty. ");
            }
            string configFile = System.IO.Path.Combine(ConfigFolder, ConfigFileName);
            // When the file is missing, the defaults go through the setters too. AllowWindowsLogin
            // changing from false to true sets HasChanges, so the initializer's trailing
            // HasChanges = false must stay last. EncryptData and the Graph values keep their field
            // defaults.
            if (File.Exists(configFile))
            {
                // Deserialize the JSON configuration file into StatusWebConfiguration object
                StatusWebConfiguration config = JsonSerializer.Deserialize<StatusWebConfiguration>(
                    File.ReadAllText(configFile),
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                // Reset the HasChanges flag to indicate no changes have been made to the configuration
                config.HasChanges = false;

                // Deserialization assigns through the setters and so marks the object dirty; the
                // reset just above makes a freshly loaded object report no changes. Property names
                // are matched case-insensitively.
                return config;
            }
            else
            {
                // Return instance with default values if the configuration file does not exist
                return new StatusWebConfiguration
                {
                    TraceFolder = "",
                    TraceApp = false,
                    AllowWindowsLogin = true,
                    AllowEntraIdLogin = false,
                    EntraClientId = "[your-client-id]",
                    EntraTenantId = "organizations",
                    EntraRedirectUri = "",
                    EntraPostLogoutRedirectUriComplete = "",
                    HasChanges = false
                };
            }
        }

        // Saves the current configuration to the JSON file specified in the folder parameter
        public void SaveConfiguration(string ConfigFolder)
        {
            // Same folder check as loading, so both methods accept and reject the same input.
            if (String.IsNullOrEmpty(ConfigFolder))
            {
                throw new ArgumentNullException("StatusWebConfiguration", "Configuration folder cannot be null or empty.");
            }

            // Construct the full path to the configuration file
            string configFile = System.IO.Path.Combine(ConfigFolder, ConfigFileName);

            // Serialize the configuration object to JSON
            var options = new JsonSerializerOptions
            {
                WriteIndented = true
            };
            // Public properties are written under their PascalCase names, which the
            // case-insensitive load reads back. GraphClientSecret is stored as plain text with the
            // rest. HasChanges is cleared only after WriteAllText returns, so a failed write
            // leaves the object dirty.
            string json = JsonSerializer.Serialize(this, options);

            // Write the JSON text to the configuration file
            File.WriteAllText(configFile, json);

            // Reset the HasChanges flag to indicate the configuration has been saved
            this.HasChanges = false;
        }

        public override string ToString()
        {
            // The secret is shown only as True or False for whether it is set. The thumbprint and
            // the other strings are printed as they are, and null prints as nothing.
            return $"StatusWebConfiguration: TraceFolder={TraceFolder}, TraceApp={TraceApp}, " +
                $"AllowWindowsLogin={AllowWindowsLogin}, AllowEntraIdLogin={AllowEntraIdLogin}, " +
                Environment.NewLine +
                "    EntraClientId=" + EntraClientId + ", EntraTenantId=" + EntraTenantId + ", " +
                Environment.NewLine +
                "    EntraRedirectUri=" + EntraRedirectUri + ", EntraPostLogoutRedirectUriComplete=" + EntraPostLogoutRedirectUriComplete +
                Environment.NewLine +
                $"    GraphClientSecret={!string.IsNullOrEmpty(GraphClientSecret)}, " +
                $"GraphClientCertThumbprint={GraphClientCertThumbprint}";
        }

        /// <summary>
        /// Because of these initializers, loading a file that lacks these keys leaves these two
        /// properties as "" rather than null.
        /// </summary>
        private string _EntraRedirectUri = "";
        private string _EntraPostLogoutRedirectUriComplete = "";
    }
}
