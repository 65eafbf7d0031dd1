// Stand-in for the outside library AutomationMachine.Data, which no registry here serves: the
// reader of the environment cache and the two API models, with only the members that Program and
// AmWebToken use. The cache holds one JSON file per environment, named <environmentId>.json.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace AutomationMachine.Data
{
    public class DataReader
    {
        private readonly string _cachePath;
        private readonly Guid _environmentId;

        public DataReader(string cachePath, Guid environmentId)
        {
            _cachePath = cachePath;
            _environmentId = environmentId;
        }

        public Environment Environment { get; private set; }

        /// <summary>
        /// Loads the environment from its file in the cache folder.
        /// </summary>
        public void ReadEnvironment()
        {
            var file = Path.Combine(_cachePath, _environmentId + ".json");
            if (!File.Exists(file))
            {
                throw new FileNotFoundException("The environment cache file " + file + " does not exist.", file);
            }

            Environment = JsonConvert.DeserializeObject<Environment>(File.ReadAllText(file));
        }
    }

    public class Environment
    {
        public List<Computer> Computers { get; set; }
    }

    public class Computer
    {
        public string Name { get; set; }
        public Guid Id { get; set; }
        public Guid CollectionId { get; set; }
    }
}

namespace AutomationMachine.Data.Api.Models.User
{
    /// <summary>
    /// The body of the token request.
    /// </summary>
    public class ReportingUserModel
    {
        public Guid EnvironmentId { get; set; }
        public Guid ComputerId { get; set; }
    }

    /// <summary>
    /// The token response.
    /// </summary>
    public class AmTokenModel
    {
        public string Token { get; set; }
    }
}
