/*
 * Pins down the behaviour of the static helpers in Utils with fixed inputs and expected outputs:
 * hex, binary and text conversion, lenient parsing, fixed-width fields, check digits, XML
 * handling, encryption and password hashing. Each fact calls the helpers directly and shares no
 * state with the others, so the facts can run in any order. Many cases are the empty, odd-length,
 * null or malformed input that a helper turns into an empty string, zero or null instead of an
 * exception.
 */
using System.Text;
using System.Xml;
using AlteRel;
using Xunit;

namespace Tests.AlteRel;

public class ConversionTests
{
    [Fact]
    public void Hex_binary_and_char_strings_convert_both_ways()
    {
        // Each char becomes two uppercase hex digits, so the newline gives 0A.
        Assert.Equal("41420A", Utils.CharStringToHexString("AB\n"));
        Assert.Equal("AB\n", Utils.HexStringToCharString("41420A"));
        // An odd count of hex digits gives an empty string, not a partial decode.
        Assert.Equal(string.Empty, Utils.HexStringToCharString("414"));
        Assert.Equal("10100101", Utils.HexStringToBinaryString("A5"));
        // "101" is 5, padded to two hex digits.
        Assert.Equal("05", Utils.BinaryStringToHexString("101"));
        Assert.Equal('A', Utils.BinaryStringToChar("1000001"));
        // A leading 0x is accepted, and blank text falls back to zero.
        Assert.Equal(255, Utils.HexStringToInt("0xFF"));
        Assert.Equal(0, Utils.HexStringToInt(" "));
        Assert.Equal(new byte[] { 0x01, 0xAB }, Utils.ConvertHexStringToByteArray("01AB"));
        // The two hex-to-byte helpers differ on odd length: this one returns an empty array, while
        // HexStringToByteArray throws a plain Exception.
        Assert.Empty(Utils.ConvertHexStringToByteArray("1"));
        Assert.Equal(new byte[] { 0x01, 0xAB }, Utils.HexStringToByteArray("01AB"));
        Assert.Throws<Exception>(() => Utils.HexStringToByteArray("ABC"));
        Assert.Equal("01AB", Utils.ByteArrayToHexString(new byte[] { 0x01, 0xAB }));
        // A null array gives an empty string rather than throwing.
        Assert.Equal(string.Empty, Utils.ByteArrayToHexString(null));
        // The embedded NUL is kept as a zero byte.
        Assert.Equal(new byte[] { 65, 0 }, Utils.StringToByteArray("A\0"));
    }

    [Fact]
    public void Parse_helpers_take_good_text_and_fall_back_on_bad()
    {
        Assert.Equal(42, Utils.ParseInt("42"));
        // Text that is not wholly a number gives 0; the object overload maps true to 1, null to 0
        // and takes a long.
        Assert.Equal(0, Utils.ParseInt("4x"));
        Assert.Equal(1, Utils.ParseInt((object)true));
        Assert.Equal(0, Utils.ParseInt((object)null));
        Assert.Equal(12, Utils.ParseInt((object)12L));
        Assert.Equal(9000000000L, Utils.ParseLong("9000000000"));
        Assert.Equal(0L, Utils.ParseLong("nine"));
        // The decimal is written with the current culture, so the round trip holds under any
        // culture.
        Assert.Equal(2.5m, Utils.ParseDecimal(2.5m.ToString()));
        Assert.Equal(0m, Utils.ParseDecimal("2,5,x"));
        // "Yes" and "on" are both accepted although they differ in case.
        Assert.True(Utils.ParseBoolean("Yes"));
        Assert.True(Utils.ParseBoolean("on"));
        Assert.True(Utils.ParseBoolean("1"));
        Assert.False(Utils.ParseBoolean("no"));
        Assert.False(Utils.ParseBoolean(""));
        Assert.Equal(new DateTime(2024, 2, 29, 13, 5, 0), Utils.ParseDateTime("2024-02-29 13:05:00"));
        // A failed or null date parse returns null, not a default DateTime.
        Assert.Null(Utils.ParseDateTime("not a date"));
        Assert.Null(Utils.ParseDateTime(null));
        Assert.Equal("7", Utils.Coalesce(7));
        Assert.Equal("none", Utils.Coalesce(null, "none"));
    }

    [Fact]
    public void Fixed_width_fields_and_scaled_values()
    {
        // Four chars from index 2 of "AB0012CD" are "0012", which gives 12.
        Assert.Equal(12, Utils.ParseFixedWidthInt("AB0012CD", 2, 4));
        // Ten digits from index 1 give 9000000000, past the int range.
        Assert.Equal(9000000000L, Utils.ParseFixedWidthLong("x9000000000", 1, 10));
        // The three chars from index 2 are "-12", and a sign makes the field a FormatException.
        Assert.Throws<FormatException>(() => Utils.ParseFixedWidthInt("AB-12CD", 2, 3));
        Assert.Equal("0042", Utils.ToFixedWidthInt(42, 4));
        Assert.Equal("0000000042", Utils.ToFixedWidthLong(42, 10));
        Assert.Equal(1234L, Utils.Scaled(12.34m, 2));
        // 0.0025 times 1000 is 2.5, and the half is dropped, giving 2 and not 3.
        Assert.Equal(2L, Utils.Scaled(0.0025m, 3));
        Assert.Equal("007", Utils.P3(7));
        Assert.Equal("001234", Utils.P6(1234));
        Assert.Equal("0000001234", Utils.P10(1234));
    }

    [Fact]
    public void Protocol_hex_helpers()
    {
        // As an IEEE 754 single, 3FC00000 has sign 0, exponent 127 (a factor of 1) and mantissa
        // 1.5.
        Assert.Equal(1.5m, Utils.Hex32toDec("3FC00000"));
        // C0000000 has sign 1, exponent 128 (a factor of 2) and mantissa 1, which gives -2.
        Assert.Equal(-2m, Utils.Hex32toDec("C0000000"));
        Assert.Equal(0m, Utils.Hex32toDec("xyz"));
        // The high nibble 0x3 and low nibble 0xA become '3' and ':' (0x30 + nibble).
        Assert.Equal("3:", Utils.IntToAsciiHex(0x3A));
        uint value = 0;
        // Lower and upper case digits are both read; a non-hex char makes the call return false.
        Assert.True(Utils.GetHexStringAsUInt32("1aF", ref value));
        Assert.Equal(0x1AFu, value);
        Assert.False(Utils.GetHexStringAsUInt32("1G", ref value));
        // Counting stops at the first NUL, so the 'd' after it is ignored.
        Assert.Equal(3, Utils.strlen(new[] { 'a', 'b', 'c', '\0', 'd' }));
        Assert.Equal(10, Utils.GetHexVal('A'));
    }

    [Fact]
    public void Printable_forms_of_control_characters()
    {
        // STX, ETX, ACK and DEL are each spelled out in brackets, and printable text is kept.
        Assert.Equal("[STX]A1[ETX][ACK][DEL]", Utils.ExtractControlChars("\x02" + "A1\x03\x06\x7f"));
        // Printable runs stay as text, and each run of control bytes becomes bracketed hex set off
        // by spaces.
        Assert.Equal("AB [02][03] C", Utils.GetComMixedAsciiHexString(new byte[] { 65, 66, 2, 3, 67 }));
        // Only the first three bytes are shown, so the final 'C' (67) is left out.
        Assert.Equal("A [0D] B", Utils.GetPrintableString(new byte[] { 65, 13, 66, 67 }, 3));
        Assert.True(Utils.IsPrintableAscii(65));
        Assert.False(Utils.IsCharPrintable('\x7f'));
    }

    [Fact]
    public void String_helpers()
    {
        Assert.Equal("abc", Utils.TruncateStringIfNeeded("abcdef", 3));
        Assert.Equal("ab", Utils.TruncateStringIfNeeded("ab", 3));
        // When the string is shorter than the count, the result is empty, not the whole string.
        Assert.Equal("def", Utils.stringright("abcdef", 3));
        Assert.Equal(string.Empty, Utils.stringright("ab", 3));
        Assert.Equal("cba", Utils.ReverseString("abc"));
        Assert.Null(Utils.ReverseString(null));
        // The break falls after the word that passes width 5, so "one two " stays on the first
        // line.
        Assert.Equal("one two " + Environment.NewLine + "three", Utils.BreakLine("one two three", 5));
        // The digest is the standard MD5 of "abc" in uppercase hex.
        Assert.Equal("900150983CD24FB0D6963F7D28E17F72", Utils.MD5("abc"));
        Assert.Equal("\x06", Utils.ACK);
        Assert.Equal("\x15", Utils.NAK);
    }
}

public class CheckDigitTests
{
    [Fact]
    public void Check_digit_is_the_seven_bit_twos_complement_of_the_byte_sum()
    {
        // STX 'B' ETX sums to 0x47; 0 - 0x47 is 0xB9, masked to 0x39.
        Assert.Equal(0x39, Utils.calculateCheckDigit(new byte[] { 0x02, 0x42, 0x03 }));
        // 0 - 0x80 masked to seven bits is 0, and an empty array also sums to 0.
        Assert.Equal(0, Utils.calculateCheckDigit(new byte[] { 0x80 }));
        Assert.Equal(0, Utils.calculateCheckDigit(Array.Empty<byte>()));
    }

    [Fact]
    public void LRC_is_the_xor_of_all_bytes()
    {
        // 0x02 ^ 0x41 is 0x43, and ^ 0x03 gives 0x40.
        Assert.Equal(0x02 ^ 0x41 ^ 0x03, Utils.calculateLRC(new byte[] { 0x02, 0x41, 0x03 }));
        Assert.Equal(0x55, Utils.calculateLRC(new byte[] { 0x55 }));
    }
}

public class XmlTests
{
    public class Sample
    {
        public string Name { get; set; }
        public int Count { get; set; }
    }

    [Fact]
    public void XMLFromObject_serialises_through_json()
    {
        // The wrapper's single property Root becomes the root element, after an XML declaration.
        string xml = Utils.XMLFromObject(new { Root = new Sample { Name = "pump", Count = 3 } });
        Assert.Equal("<?xml version=\"1.0\" encoding=\"utf-8\"?><Root><Name>pump</Name><Count>3</Count></Root>", xml);
        // Two top-level properties make no single root element.
        Assert.Equal(string.Empty, Utils.XMLFromObject(new Sample { Name = "a", Count = 1 }));
    }

    [Fact]
    public void PrintXML_indents_and_gives_empty_for_bad_xml()
    {
        // Children are indented by two spaces; line endings are normalised so the check holds on
        // any platform.
        Assert.Equal("<a>" + Environment.NewLine + "  <b>1</b>" + Environment.NewLine + "</a>", Utils.PrintXML("<a><b>1</b></a>").Replace("\r\n", Environment.NewLine));
        // Text that does not parse as XML gives an empty string.
        Assert.Equal(string.Empty, Utils.PrintXML("<a>"));
    }

    [Fact]
    public void FormatXml_encrypts_track_data_under_no_known_key()
    {
        const string ns = "http://tempuri.org/TerminalCommands.xsd";
        string xml = "<?xml version=\"1.0\" encoding=\"utf-8\"?><M xmlns=\"" + ns + "\"><Tracks TrackNumber=\"2\" TrackData=\";4761=2212?5\"/><Track TrackData=\"T1\"/></M>";

        string formatted = Utils.FormatXml(xml);

        // The digits of the track data no longer appear anywhere in the output.
        Assert.DoesNotContain("4761", formatted);
        var doc = new XmlDocument();
        doc.LoadXml(formatted);
        // Attributes other than TrackData, such as TrackNumber, keep their values.
        Assert.Equal("2", doc.DocumentElement.ChildNodes[0].Attributes["TrackNumber"].Value);
        // Neither the empty guid nor any other fixed key reads it.
        string secret = Guid.Empty.ToString();
        Assert.NotEqual(";4761=2212?5", Utils.Decrypt(doc.DocumentElement.ChildNodes[0].Attributes["TrackData"].Value, secret));
        Assert.NotEqual("T1", Utils.Decrypt(doc.DocumentElement.ChildNodes[1].Attributes["TrackData"].Value, secret));
        // Text that is not XML is handed back as it was.
        Assert.Equal("not <xml", Utils.FormatXml("not <xml"));
    }

    [Fact]
    public void XmlEscape_and_XmlUnescape()
    {
        // Apostrophes and angle brackets are escaped, and unescaping reverses each entity.
        Assert.Equal("a &lt;b&gt; &amp; &apos;c&apos;", Utils.XmlEscape("a <b> & 'c'"));
        Assert.Equal("a <b> & 'c'", Utils.XmlUnescape("a &lt;b&gt; &amp; &apos;c&apos;"));
        Assert.Equal("say &quot;hi&quot;", Utils.XmlEscape("say \"hi\""));
        Assert.Equal("\"hi\"", Utils.XmlUnescape("&quot;hi&quot;"));
    }

    [Fact]
    public void GetNodeValue_finds_a_child_by_name_without_case()
    {
        var doc = new XmlDocument();
        doc.LoadXml("<r><Pump>4</Pump><Empty/></r>");
        // The name matches without regard to case; an empty element gives "" and a missing one
        // gives null.
        Assert.Equal("4", Utils.GetNodeValue(doc.DocumentElement, "PUMP"));
        Assert.Equal(string.Empty, Utils.GetNodeValue(doc.DocumentElement, "empty"));
        Assert.Null(Utils.GetNodeValue(doc.DocumentElement, "Hose"));
    }
}

public class CryptoTests
{
    [Fact]
    public void Encrypt_and_Decrypt_round_trip_and_a_wrong_pass_phrase_does_not_read_it()
    {
        string plain = "card 4761 " + new string('x', 300);
        // The 300 extra chars make the text span many cipher blocks.
        string cipher = Utils.Encrypt(plain, "phrase-1");

        // Encrypting the same text twice gives different output, so a cipher can't be matched by
        // comparing it with another.
        Assert.NotEqual(Utils.Encrypt(plain, "phrase-1"), cipher);
        Assert.Equal(plain, Utils.Decrypt(cipher, "phrase-1"));
        // A wrong pass phrase gives either other text or the empty string.
        Assert.NotEqual(plain, Utils.Decrypt(cipher, "phrase-2"));
        // Non-ASCII text survives the round trip.
        Assert.Equal(new string('é', 15), Utils.Decrypt(Utils.Encrypt(new string('é', 15), "pump-key"), "pump-key"));
        // made once by Encrypt("card 4761 " + 30 'x', "phrase-1"); under phrase-2 its padding check fails
        const string fixedCipher = "BvrTMJJ16kr4xe5ONs2DeOaCxnZiwlzKjqTxBkgI06Hcl8eyA8Lw1VRrr048P3U/sMG4oVwet/Y1bA+n6APM4cOWa7N/w0+qUohzOJuCSiLOnofMTwu/RLHBoOqDIuEJNmvm1twqC0mxl+99Y7fgNQ==";
        Assert.Equal(string.Empty, Utils.Decrypt(fixedCipher, "phrase-2"));
        // Input that isn't base64 gives an empty string rather than an exception.
        Assert.Equal(string.Empty, Utils.Decrypt("not base64!", "phrase-1"));
        // The derived key is 32 bytes long.
        Assert.Equal(32, Utils.DeriveKey("phrase-1").Length);
    }

    [Fact]
    public void PasswordHasher_verifies_the_right_password_only()
    {
        string stored = PasswordHasher.HashPassword("s3cret");

        // The stored form has a fixed length, so a change to its layout shows here.
        Assert.Equal(108, stored.Length);
        // Two hashes of one password differ, and both still verify.
        Assert.NotEqual(stored, PasswordHasher.HashPassword("s3cret"));
        Assert.True(PasswordHasher.VerifyPassword("s3cret", stored));
        // Verification is case-sensitive.
        Assert.False(PasswordHasher.VerifyPassword("S3cret", stored));
    }

    [Fact]
    public void PasswordHasher_gives_false_for_a_malformed_or_short_stored_hash()
    {
        Assert.False(PasswordHasher.VerifyPassword("s3cret", "%%% not base64 %%%"));
        // A stored value that decodes to only 10 bytes, like a null one, gives false rather than
        // throwing.
        Assert.False(PasswordHasher.VerifyPassword("s3cret", Convert.ToBase64String(new byte[10])));
        Assert.False(PasswordHasher.VerifyPassword("s3cret", null));
    }
}
