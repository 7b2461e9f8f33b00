using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BTEBlock {
    /// <summary>
    /// A game server region: its names, the address it is pinged at and the addresses it blocks.
    /// </summary>
    public sealed class Region {
        public string Id;
        public string NameEn;
        public string NameAr;
        public bool MiddleEast;
        public string PingAddress;
        public List<string> Addresses = new List<string>();
    }

    public sealed class RegionCatalog {
        public List<Region> Regions = new List<Region>();
        public DateTime UpdatedUtc;
        public string Source;
    }

    public sealed class Settings {
        public RegionCatalog Catalog = new RegionCatalog();
        public List<string> GamePaths = new List<string>();
        public List<string> Blocked = new List<string>();

        /// <summary>
        /// Every blocked id must be in the catalog. Strict also needs at least one game path, each
        /// of an existing file.
        /// </summary>
        public void Validate(bool strict) {
            foreach (string id in Blocked) {
                if (!Catalog.Regions.Any(r => r.Id == id)) {
                    throw new Exception("Unknown region: " + id);
                }
            }
            if (!strict) {
                return;
            }
            if (GamePaths.Count == 0) {
                throw new Exception("No game path is set.");
            }
            foreach (string path in GamePaths) {
                if (!File.Exists(path)) {
                    throw new Exception("Game file not found: " + path);
                }
            }
        }

        /// <summary>
        /// The catalog is shared; GamePaths and Blocked are copied.
        /// </summary>
        public Settings Clone() {
            return new Settings { Catalog = Catalog, GamePaths = new List<string>(GamePaths), Blocked = new List<string>(Blocked) };
        }
    }
}
