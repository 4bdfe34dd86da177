/*
 * Pairs of helpers that store one typed value in an X.509 extension and read it back. Each
 * ToX509Extension overload DER-encodes the value as the extension's raw data under the given OID,
 * and the matching Read method decodes the same ASN.1 type. Builder and reader must agree, because
 * each reader expects one tag and throws AsnContentException on another. Readers treat empty raw
 * data as absent, and bytes after the first value are not checked.
 */
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Dranotra.FENRAZO.Shared;

public static class OidExtensions
{
    #region  byte[]

    public static X509Extension ToX509Extension(this Oid oid, byte[] data, bool critical = false)
    {
        ArgumentNullException.ThrowIfNull(oid);
        ArgumentNullException.ThrowIfNull(data);

        var writer = new AsnWriter(AsnEncodingRules.DER);
        // The bytes are wrapped as an OCTET STRING, so { 0x01, 0x02 } becomes 04 02 01 02.
        writer.WriteOctetString(data);
        byte[] encodedData = writer.Encode();

        return new X509Extension(oid, encodedData, critical);
    }

    public static byte[] ReadBytes(this X509Extension extension)
    {
        ArgumentNullException.ThrowIfNull(extension);

        // Empty raw data gives an empty array here, while the other readers return null.
        if (extension.RawData.Length == 0)
            return Array.Empty<byte>();

        // Prova a interpretare come OCTET STRING codificato in DER
        var reader = new AsnReader(extension.RawData, AsnEncodingRules.DER);
        return reader.ReadOctetString();
    }

    #endregion

    #region string

    public static X509Extension ToX509Extension(this Oid oid, string data, bool critical = false)
    {
        ArgumentNullException.ThrowIfNull(data);

        var writer = new AsnWriter(AsnEncodingRules.DER);
        // Stored as a UTF8String, so "ab" becomes 0C 02 61 62; ReadString accepts only this tag.
        writer.WriteCharacterString(UniversalTagNumber.UTF8String, data);
        byte[] encodedData = writer.Encode();

        return new X509Extension(oid, encodedData, critical);
    }

    public static string? ReadString(this X509Extension extension)
    {
        ArgumentNullException.ThrowIfNull(extension);

        if (extension.RawData.Length == 0)
            return null;

        var reader = new AsnReader(extension.RawData, AsnEncodingRules.DER);
        return reader.ReadCharacterString(UniversalTagNumber.UTF8String);
    }

    #endregion

    #region bool

    public static X509Extension ToX509Extension(this Oid oid, bool value, bool critical = false)
    {
        var writer = new AsnWriter(AsnEncodingRules.DER);
        // DER encodes true as 01 01 FF and false as 01 01 00.
        writer.WriteBoolean(value);
        byte[] encodedData = writer.Encode();

        return new X509Extension(oid, encodedData, critical);
    }

    public static bool? ReadBoolean(this X509Extension extension)
    {
        if (extension.RawData.Length == 0)
            return null;

        var reader = new AsnReader(extension.RawData, AsnEncodingRules.DER);
        return reader.ReadBoolean();
    }

    #endregion

    #region int

    public static X509Extension ToX509Extension(this Oid oid, int value, bool critical = false)
    {
        var writer = new AsnWriter(AsnEncodingRules.DER);
        // INTEGER uses the fewest two's-complement bytes: 5 gives 02 01 05, and 128 gives 02 02 00
        // 80 so that the value stays positive.
        writer.WriteInteger(value);
        byte[] encodedData = writer.Encode();

        return new X509Extension(oid, encodedData, critical);
    }

    public static int? ReadInt32(this X509Extension extension)
    {
        if (extension.RawData.Length == 0)
            return null;

        var reader = new AsnReader(extension.RawData, AsnEncodingRules.DER);
        // ReadInteger yields a BigInteger, and the explicit cast throws OverflowException for
        // values outside the int range.
        return (int)reader.ReadInteger();
    }

    #endregion

    #region enum

    public static X509Extension ToX509Extension<TEnum>(this Oid oid, TEnum value, bool critical = false)
        where TEnum : Enum
    {
        var writer = new AsnWriter(AsnEncodingRules.DER);
        // Stored as a plain INTEGER of the numeric value, so ReadInt32 can also read it;
        // Convert.ToInt32 throws OverflowException when a wider underlying value exceeds int.
        writer.WriteInteger(Convert.ToInt32(value));
        byte[] encodedData = writer.Encode();

        return new X509Extension(oid, encodedData, critical);
    }

    public static TEnum? ReadEnum<TEnum>(this X509Extension extension)
        where TEnum : struct, Enum
    {
        if (extension.RawData.Length == 0)
            return null;

        var reader = new AsnReader(extension.RawData, AsnEncodingRules.DER);
        int raw = (int)reader.ReadInteger();

        // Enum.ToObject accepts numbers that have no named member, so an unknown value comes back
        // as an undefined enum value and not as an error.
        return (TEnum)Enum.ToObject(typeof(TEnum), raw);
    }

    #endregion

    #region dateTime

    public static X509Extension ToX509Extension(this Oid oid, DateTime value, bool critical = false)
    {
        var writer = new AsnWriter(AsnEncodingRules.DER);
        // The DateTime converts to a DateTimeOffset: Utc kind keeps its time, while Local and
        // Unspecified count as local time. The writer then stores UTC and keeps fractional
        // seconds.
        writer.WriteGeneralizedTime(value, omitFractionalSeconds: false);
        var encodedData = writer.Encode();

        return new X509Extension(oid, encodedData, critical);
    }

    public static DateTime? ReadDateTime(this X509Extension extension)
    {
        if (extension.RawData.Length == 0)
            return null;

        var reader = new AsnReader(extension.RawData, AsnEncodingRules.DER);
        // The value returns as UTC clock time with Kind Unspecified: local 10:00 at +02:00 is
        // written as 08:00Z and read back as 08:00.
        return reader.ReadGeneralizedTime().DateTime;
    }

    #endregion

    #region dateTimeOffset

    public static X509Extension ToX509Extension(this Oid oid, DateTimeOffset value, bool critical = false)
    {
        var writer = new AsnWriter(AsnEncodingRules.DER);
        // DER richiede codifica UTC con offset zero
        writer.WriteGeneralizedTime(value.UtcDateTime, omitFractionalSeconds: false);
        var encodedData = writer.Encode();

        return new X509Extension(oid, encodedData, critical);
    }

    public static DateTimeOffset? ReadDateTimeOffset(this X509Extension extension)
    {
        if (extension.RawData.Length == 0)
            return null;

        AsnReader reader = new(extension.RawData, AsnEncodingRules.DER);
        // The offset always reads back as zero, so 12:00+02:00 returns as 10:00+00:00, the same
        // instant.
        return reader.ReadGeneralizedTime();
    }

    #endregion
}
