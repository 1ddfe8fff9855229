/*
 * Holds the single plugin configuration record in a Dynamic Data Store that is created and
 * remapped automatically.
 */
using EPiServer.Data;
using EPiServer.Data.Dynamic;
using System;

namespace Altenor.Punchout.Episerver.Core
{
    [EPiServerDataStoreAttribute(
        AutomaticallyCreateStore = true,
        AutomaticallyRemapStore = true)]
    public class PunchoutSettings
    {
        public Identity Id { get; set; }
        public String SupplierId { get; set; }
        public string ApiUrl { get; set; }
    }
}
