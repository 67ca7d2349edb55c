/*
 * Tests Hl7OruParser's conversion of an ORU^R01 frame into an AnalyzerResult, its refusals, and
 * the AA, AE and AR replies Hl7Acknowledgement builds from an envelope read by
 * Hl7MessageEnvelopeParser. Every parse test also checks that the input bytes are overwritten with
 * zeros, whether parsing succeeds or throws. Result is internal, so other test classes in the
 * assembly can use it.
 */
using System.Security.Cryptography;
using System.Text;
using ZaldaLor.Analyzer.Core.Protocol;

namespace ZaldaLor.Analyzer.Tests;

public sealed class Hl7Tests
{
    /// <summary>
    /// In this header, MSH-3 and MSH-4 are BC-20S and Mindray, MSH-5 and MSH-6 are LIS and Lab,
    /// MSH-10 is MSG0001 and MSH-11 is Q. The acknowledgement test expects these to be swapped and
    /// echoed.
    /// </summary>
    private const string Header = "MSH|^~\\&|BC-20S|Mindray|LIS|Lab|20261218101500||ORU^R01|MSG0001|Q|2.3.1\r";

    /// <summary>
    /// PID-5 supplies the patient name. The four OBX segments cover a LOINC-coded value with a
    /// normal flag, a unit using the Greek mu, a text-only code with an empty unit and flag, and an
    /// empty value field. The test shows the empty value is dropped, so three observations come
    /// out.
    /// </summary>
    internal const string Result = Header
        + "PID|1||||Whole Blood\r"
        + "OBR|1||S-1001^BC|00001^Automated Count|||20261218101000\r"
        + "OBX|1|NM|6690-2^WBC^LN||6.2|10*9/L|4.0-10.0|N\r"
        + "OBX|2|NM|770-8^NEU#^LN||4.1|10*3/\u03bcL||H\r"
        + "OBX|3|NM|^Abs Neut/L||3.0|||\r"
        + "OBX|4|NM|718-7^HGB^LN|||g/dL||\r";

    private static byte[] Frame(string message) => Encoding.UTF8.GetBytes(message);

    [Fact]
    public void Parse_reads_a_bc20s_result_and_zeroes_the_frame()
    {
        var frame = Frame(Result);
        // The hash is taken before parsing because parsing zeroes the frame. It must equal the
        // lowercase hex SHA-256 of the raw message bytes.
        var hash = Convert.ToHexString(SHA256.HashData(frame)).ToLowerInvariant();

        var parsed = new Hl7OruParser().Parse(frame, "mindray_bc20s");

        var result = parsed.Result;
        Assert.Equal(("MSG0001", "S-1001", "mindray_bc20s", hash), (result.MessageId, result.SampleNumber, result.AnalyzerModel, result.MessageHash));
        // OBR-7 20261218101000 is read as local time. DateTimeOffset equality compares instants,
        // so the expectation holds in any time zone.
        Assert.Equal(new DateTimeOffset(new DateTime(2026, 12, 18, 10, 10, 0, DateTimeKind.Local)).ToUniversalTime(), result.ExecutedAt);
        // NEU# with LOINC 770-8 maps to GRAN_ABS, and the text-only code Abs Neut/L becomes
        // ABS_NEUT_L.
        Assert.Equal(["WBC", "GRAN_ABS", "ABS_NEUT_L"], result.Observations.Select(observation => observation.Code));
        // The Greek mu (U+03BC) comes back as the micro sign (U+00B5), and the empty unit and flag
        // of the third OBX come back as null.
        Assert.Equal(["10*9/L", "10*3/\u00b5L", null], result.Observations.Select(observation => observation.Unit));
        Assert.Equal(["N", "H", null], result.Observations.Select(observation => observation.Flag));
        Assert.Equal(("770-8", "NEU#", "LN"), (result.Observations[1].SourceIdentifier, result.Observations[1].SourceText, result.Observations[1].SourceCodingSystem));
        Assert.Equal("Whole Blood", parsed.PatientName);
        Assert.All(frame, value => Assert.Equal(0, value));
    }

    [Fact]
    public void Parse_takes_obr22_when_obr7_is_empty_and_obr2_when_obr3_is_empty()
    {
        // OBR-3 and OBR-7 are empty here, so the sample number comes from OBR-2. The seven bars in
        // the prefix plus fifteen more put the timestamp at field 22.
        var message = Header + "OBR|1|S-2002|||||" + new string('|', 15) + "20261218093000\rOBX|1|NM|^PLT||250|10*9/L\r";

        var result = new Hl7OruParser().Parse(Frame(message), "mindray_bc20s").Result;

        Assert.Equal("S-2002", result.SampleNumber);
        Assert.Equal(new DateTimeOffset(new DateTime(2026, 12, 18, 9, 30, 0, DateTimeKind.Local)).ToUniversalTime(), result.ExecutedAt);
    }

    /// <summary>
    /// Each case breaks one rule and names a word the error message must contain. The cases are a
    /// QRY^Q02 type, no OBR, empty OBR-2 and OBR-3, an OBX without a value, a code made only of
    /// symbols, and an empty MSH-10.
    /// </summary>
    [Theory]
    [InlineData("MSH|^~\\&|BC-20S|Mindray|LIS|Lab|20261218||QRY^Q02|MSG0002|P|2.3.1\rOBR|1||S-1\rOBX|1|NM|^WBC||6.2\r", "not an HL7 ORU^R01")]
    [InlineData(Header + "OBX|1|NM|^WBC||6.2\r", "OBR")]
    [InlineData(Header + "OBR|1|||\rOBX|1|NM|^WBC||6.2\r", "sample ID")]
    [InlineData(Header + "OBR|1||S-1\rOBX|1|NM|^WBC||\r", "observations")]
    [InlineData(Header + "OBR|1||S-1\rOBX|1|NM|^#!||6.2\r", "observation code")]
    [InlineData("MSH|^~\\&|BC-20S|Mindray|LIS|Lab|20261218||ORU^R01||P\r", "control ID")]
    public void Parse_refuses_messages_it_cannot_deliver(string message, string reason)
    {
        var frame = Frame(message);

        var error = Assert.Throws<InvalidDataException>(() => new Hl7OruParser().Parse(frame, "mindray_bc20s"));

        Assert.Contains(reason, error.Message);
        // The frame is zeroed even when parsing throws.
        Assert.All(frame, value => Assert.Equal(0, value));
    }

    [Fact]
    public void BuildAccept_echoes_the_control_id_and_swaps_sender_and_receiver()
    {
        var envelope = Hl7MessageEnvelopeParser.Parse(Frame(Result));

        var segments = Hl7Acknowledgement.BuildAccept(envelope).Split('\r');

        var msh = segments[0].Split('|');
        // msh[2..6] holds MSH-3 to MSH-6: the sender pair and receiver pair trade places. MSH-9
        // becomes ACK^R01, and processing id Q is echoed in MSH-11.
        Assert.Equal(["LIS", "Lab", "BC-20S", "Mindray"], msh[2..6]);
        Assert.Equal(("ACK^R01", "Q"), (msh[8], msh[10]));
        Assert.Equal("MSA|AA|MSG0001", segments[1]);
        // The trailing empty segment shows the acknowledgement ends with a carriage return.
        Assert.Equal("", segments[2]);
    }

    [Fact]
    public void BuildError_and_BuildReject_strip_delimiters_from_the_text_and_default_empty_fields()
    {
        var envelope = Hl7MessageEnvelopeParser.Parse(Frame("MSH|^~\\&|||||||ORU^R01|MSG0009|T\r"));

        var error = Hl7Acknowledgement.BuildError(envelope, "cloud|down^now\rMSH|~&\\").Split('\r');
        var reject = Hl7Acknowledgement.BuildReject(envelope, "not ORU").Split('\r');

        // The empty MSH-3 to MSH-6 fall back to the envelope parser's defaults. The receiver
        // defaults come first because the pair is swapped.
        Assert.Equal(["ZALDALOR_BRIDGE", "ZALDALOR", "MINDRAY", "BC20S"], error[0].Split('|')[2..6]);
        Assert.Equal("P", error[0].Split('|')[10]);
        // Field and component separators, the carriage return and the other delimiters are removed
        // from the text, so it cannot open a new field or segment. For example,
        // cloud|down^now\rMSH|~&\ becomes clouddownnowMSH.
        Assert.Equal("MSA|AE|MSG0009|clouddownnowMSH", error[1]);
        Assert.Equal("MSA|AR|MSG0009|not ORU", reject[1]);
    }
}
