/*
 * The ORU^R01 parser is tested for MLLP-framed input, the fields the specimen id is taken from,
 * the messages that give null, and heartbeat detection by MSH-16.
 */
using System;
using InMorph.Parsers;
using Xunit;

namespace InMorph.Tests
{
    public class InMorphOruR01ParserTests
    {
        /// <summary>
        /// MSH-9 holds ORU^R01, and the null test replaces it. MSH-7 (10:10:10) differs from the
        /// OBR time, which shows which field the analysis time comes from.
        /// </summary>
        private const string Msh = "MSH|^~\\&|InMorph|Lab|LIS|Lab|20261215101010||ORU^R01|MSG0001|P|2.3.1";

        [Fact]
        public void ParsesResultInMllpWrapper()
        {
            // The message is framed by the MLLP start byte 0x0B and the end bytes 0x1C and CR.
            // "*7.5" gives "7.5", the ED picture row is skipped, and the HGB row with status X
            // instead of F is skipped, which leaves two results. The analysis time comes from
            // OBR-7.
            var message = "\x0b" + Msh + "\r" +
                "PID|1|S-123||||\r" +
                "OBR|1|PL1|FL1|CBC^CBC^730706|||20261215100000\r" +
                "OBX|1|NM|WBC^White blood cells^LN||*7.5|10^9/L|||||F\r" +
                "OBX|2|NM|RBC^Red blood cells||4.6|10^12/L|||||F\r" +
                "OBX|3|ED|IMG^Picture||^image^png^Base64^iVBORw0KGgo=||||||F\r" +
                "OBX|4|NM|HGB^Hemoglobin||140|g/L|||||X\r" +
                "\x1c\r";

            var result = new InMorphOruR01Parser().Parse(message);

            Assert.Equal("S-123", result.SpecimenId);
            Assert.Equal(new DateTime(2026, 12, 15, 10, 0, 0), result.AnalysisDateTime);
            Assert.Equal(2, result.Results.Count);
            Assert.Equal("7.5", result.Results["WBC"]);
            Assert.Equal("4.6", result.Results["RBC"]);
        }

        /// <summary>
        /// The specimen id is taken in this order: PID-2, then the third component of OBR-4, then
        /// OBR-3, then OBR-2. Each row empties the earlier sources; "CBC" has no third component,
        /// so OBR-3 is used.
        /// </summary>
        [Theory]
        [InlineData("PID|1|PID2", "OBR|1|OBR2|OBR3|CBC^CBC^OBR43", "PID2")]
        [InlineData("PID|1|", "OBR|1|OBR2|OBR3|CBC^CBC^OBR43", "OBR43")]
        [InlineData("PID|1|", "OBR|1|OBR2|OBR3|CBC", "OBR3")]
        [InlineData("PID|1|", "OBR|1|OBR2||CBC", "OBR2")]
        public void TakesSpecimenIdInOrder(string pid, string obr, string expected)
        {
            var message = Msh + "\r" + pid + "\r" + obr + "\rOBX|1|NM|WBC||7.5\r";

            Assert.Equal(expected, new InMorphOruR01Parser().Parse(message).SpecimenId);
        }

        /// <summary>
        /// The three cases are: a non-result message type, no specimen id in PID or OBR, and an id
        /// present but no OBX segment.
        /// </summary>
        [Theory]
        [InlineData("ADT^A01", "PID|1|S-123\rOBX|1|NM|WBC||7.5")]
        [InlineData("ORU^R01", "PID|1|\rOBR|1\rOBX|1|NM|WBC||7.5")]
        [InlineData("ORU^R01", "PID|1|S-123\rOBR|1|||CBC")]
        public void GivesNullForOtherMessageTypesOrWithoutSampleIdOrResults(string type, string body)
        {
            var message = Msh.Replace("ORU^R01", type) + "\r" + body + "\r";

            Assert.Null(new InMorphOruR01Parser().Parse(message));
        }

        [Fact]
        public void TellsHeartbeatByMsh16()
        {
            // Msh ends at MSH-12, so appending "||||1" sets MSH-16 to 1. The check works with or
            // without the MLLP frame, and the value 0 is not a heartbeat.
            Assert.True(InMorphOruR01Parser.IsHeartbeat("\x0b" + Msh + "||||1\r\x1c\r"));
            Assert.False(InMorphOruR01Parser.IsHeartbeat(Msh + "||||0\rPID|1|S-123\r"));
        }
    }
}
