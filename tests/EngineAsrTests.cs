using System;
using System.IO;
using Dorlavo.ArcGIS.Library;
using Dorlavo.ArcGIS.X;
using Xunit;

namespace Dorlavo.ArcGIS.X.Tests
{
    public class EngineAsrTests
    {
        private const string Guid = "D4DB9BEC-AB06-4d8b-9EF7-0447DFD53C07";
        /// <summary>
        /// {0} is the LicenseAction name, code -1 and the text come from the stub's refusal; for
        /// "Check" it starts "Check Failed:".
        /// </summary>
        private const string Refused = "{0} Failed:\r\nCODE='-1'\r\nProcess='{0}'\r\nDescription='Refused: the ArcGIS stand-in authorizes nothing.'";

        [Fact]
        public void AuthorizeEngine_ChecksDeauthorizesAndAuthorizesWithTheEmbeddedFile()
        {
            // Every stub step refuses, so the result is false, yet the log must still show Check,
            // DeAuth, then Auth, with engine.asr in the temp folder.
            Assert.False(EngineAsr.AuthorizeEngine(GisVersion.Esri108, Guid));

            AssertInOrder(EngineAsr.Log, "Authorizing Engine", "[LA] Succeeded.",
                string.Format("[File Path] '{0}'", Path.Combine(Path.GetTempPath(), "engine.asr")),
                string.Format(Refused, "Check"), "[Check] Failed.",
                string.Format(Refused, "DeAuth"), "[De-Authorizing] Failed.",
                string.Format(Refused, "Auth"), "[Authorizing] Failed.", "Done Attempting Authorization");
            Assert.False(EngineAsr.IsRepairRequired);
        }

        [Fact]
        public void DeauthorizeEngine_ChecksThenDeauthorizes()
        {
            Assert.False(EngineAsr.DeauthorizeEngine(GisVersion.Esri107, Guid));

            AssertInOrder(EngineAsr.Log, "Deauthorizing Engine", "[LA] Succeeded.", "[File Path]",
                string.Format(Refused, "Check"), "[Check] Failed.",
                string.Format(Refused, "DeAuth"), "[De-Authorizing] Failed.", "Done Attempting De-Authorization");
            // Deauthorizing must stop before the Auth step.
            Assert.DoesNotContain("[Authorizing]", EngineAsr.Log);
        }

        [Fact]
        public void UnknownGuidOrVersion_Throws()
        {
            // A GUID that doesn't match reports "Unknown Version." too, as an unknown version
            // does.
            Assert.Equal("Unknown Version.", Assert.Throws<Exception>(() => EngineAsr.AuthorizeEngine(GisVersion.Esri108, "wrong")).Message);
            Assert.Equal("Unknown Version.", Assert.Throws<Exception>(() => EngineAsr.AuthorizeEngine((GisVersion)99, Guid)).Message);
            Assert.Equal("Unknown Version.", Assert.Throws<Exception>(() => EngineAsr.DeauthorizeEngine((GisVersion)99, Guid)).Message);
        }

        /// <summary>
        /// Each part must occur after the end of the previous match, so order matters and parts
        /// cannot overlap; matching is ordinal and by substring.
        /// </summary>
        internal static void AssertInOrder(string log, params string[] parts)
        {
            var at = 0;
            foreach (var part in parts)
            {
                var found = log.IndexOf(part, at, StringComparison.Ordinal);
                Assert.True(found >= 0, string.Format("'{0}' not found in order in:\n{1}", part, log));
                at = found + part.Length;
            }
        }
    }
}
