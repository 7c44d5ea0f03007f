/*
 * Turns one or more licenses into a bit-packed binary record stream, then wraps it as prefix,
 * masked body and signature. SerializeLicenses drives the work: it writes an optional signature
 * provider record, then either one compact trial header or full license records closed by a 4-bit
 * zero, and keeps the unmasked result as Payload. The private Write methods each emit a 4-bit
 * record type, a run of flag bits built by Flags (bit i for argument i), then only the values
 * whose flags are set. Payload depends on neither Prefix nor Signature, so a caller can serialize
 * once, sign Payload, set Signature and serialize again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Babel.Licensing;

/// <summary>
/// Writes licenses in the binary form <see cref="LicenseLoader"/> reads: the records (type in 4 bits, then
/// flag bits and values), the signature provider record, the end mark, then the signature. The body after the
/// prefix is masked with the prefix bytes.
/// </summary>
internal sealed class LicenseSerializer
{
    /// <summary>
    /// Both stay null until SerializeLicenses has run, and each run replaces them.
    /// </summary>
    private byte[] payload;
    private byte[] signedData;

    /// <summary>
    /// Gets or sets the random bytes written first; they mask everything after them.
    /// </summary>
    public byte[] Prefix { get; set; }

    /// <summary>
    /// Gets or sets the signature of the payload; none is written when it is null.
    /// </summary>
    public byte[] Signature { get; set; }

    /// <summary>
    /// Gets or sets the signature provider whose algorithm (and parameters) the license names.
    /// </summary>
    public ISignatureProvider SignatureProvider { get; set; }

    /// <summary>
    /// Gets the unmasked records, the data a signature is made over.
    /// </summary>
    public byte[] Payload
    {
        get { return payload; }
    }

    /// <summary>
    /// Gets the whole signed license: prefix, then the masked records and signature.
    /// </summary>
    public byte[] SignedData
    {
        get { return signedData; }
    }

    public void SerializeLicenses(IEnumerable<ILicense> licenses)
    {
        if (licenses == null)
            throw new ArgumentNullException("licenses");

        // Copies the sequence so it is enumerated only once and can be counted and indexed.
        List<ILicense> list = new List<ILicense>(licenses);
        if (list.Count == 0)
            throw new InvalidOperationException("There is no license to write.");

        MemoryStream body = new MemoryStream();
        using (BitWriter writer = new BitWriter(body, Encoding.UTF8, true))
        {
            // The provider record comes before any license record.
            if (SignatureProvider != null)
                WriteSignatureProvider(writer, SignatureProvider);

            if (list.Count == 1 && IsCompact(list[0]))
            {
                // the compact header is the last record: the loader stops after it
                WriteCompactLicense(writer, list[0]);
            }
            else
            {
                foreach (ILicense license in list)
                    WriteLicense(writer, license);

                // The end mark is a record type of zero; no record written here uses type 0.
                writer.WriteBits(0, 4);
            }

            // Pads the last partial byte so the payload ends on a byte boundary.
            writer.FlushBits();
        }

        payload = body.ToArray();

        // A null prefix means no masking: the XOR step below is skipped and the output starts with
        // the payload.
        byte[] prefix = Prefix ?? new byte[0];
        MemoryStream output = new MemoryStream();
        output.Write(prefix, 0, prefix.Length);
        output.Write(payload, 0, payload.Length);
        // The signature goes after the payload in the unmasked buffer, so it is masked along with
        // the records.
        using (BitWriter writer = new BitWriter(output, Encoding.UTF8, true))
        {
            writer.WriteBlob(Signature);
        }

        byte[] data = output.ToArray();
        // The prefix bytes themselves stay in the clear; only the bytes after them are
        // transformed.
        if (prefix.Length > 0)
            ByteUtilities.XorTransform(data, prefix, prefix.Length, data.Length - prefix.Length);

        signedData = data;
    }

    /// <summary>
    /// A license is compact only when it has none of the parts the compact header can't hold. For
    /// example, an Id of "42" with an expiry at midnight and one plain trial of 30 days qualifies,
    /// while "042" fails because it doesn't round-trip through uint.ToString.
    /// </summary>
    private static bool IsCompact(ILicense license)
    {
        if (license.IssueDate.HasValue || license.SupportExpireDate.HasValue || license.Licensee != null || license.Product != null)
            return false;

        if (license.Assemblies.Count > 0 || license.Components.Count > 0 || license.Fields.Count > 0 || license.Features.Count > 0)
            return false;

        uint id;
        // The id must be a canonical decimal below 2^30 (1073741824) so WriteNumber's range and
        // the VarUInt32 form can carry it.
        if (license.Id != null && !(uint.TryParse(license.Id, out id) && id < MaxNumber && id.ToString() == license.Id))
            return false;

        if (license.ExpireDate.HasValue && !IsDosDate(license.ExpireDate.Value))
            return false;

        if (license.Restrictions.Count == 0)
            return true;

        if (license.Restrictions.Count > 1)
            return false;

        foreach (Restriction restriction in license.Restrictions)
        {
            TrialRestriction trial = restriction as TrialRestriction;
            // Comparing the exact type keeps subclasses of TrialRestriction out, since their extra
            // data would be lost.
            if (trial == null || trial.GetType() != typeof(TrialRestriction) || trial.Id != null || trial.ExpireDate.HasValue)
                return false;

            // The trial may carry ExpireDays and nothing else, because the compact header stores
            // only that count.
            if (!trial.ExpireDays.HasValue || trial.RunCount.HasValue || trial.RunInstances.HasValue || trial.RunTime.HasValue || trial.Terms != null)
                return false;
        }

        return true;
    }

    private static bool IsDosDate(DateTime value)
    {
        // Only whole dates from 2000 through 2127 pass, a span of 128 years.
        return value == value.Date && value.Year >= 2000 && value.Year <= 2127;
    }

    private static void WriteCompactLicense(BitWriter writer, ILicense license)
    {
        // IsCompact has already checked that there is at most one restriction and that it is a
        // TrialRestriction, so the cast holds and the loop leaves it or null.
        TrialRestriction trial = null;
        foreach (Restriction restriction in license.Restrictions)
            trial = (TrialRestriction)restriction;

        writer.WriteBits(9, 4);
        // Flags sets bit 0 for the first argument: with an id and a trial only, the value is 1 + 4
        // = 5.
        writer.WriteBits(Flags(license.Id != null, license.ExpireDate.HasValue, trial != null, license.Type != null), 4);
        if (license.Id != null)
            writer.WriteVarUInt32(uint.Parse(license.Id));

        if (license.ExpireDate.HasValue)
            writer.WriteDate(license.ExpireDate.Value);

        if (trial != null)
            WriteNumber(writer, trial.ExpireDays.Value);

        if (license.Type != null)
            writer.WriteString(license.Type);
    }

    /// <summary>
    /// Writes the license header, then its parts in a fixed order: assemblies, licensee, product,
    /// components, fields, features, restrictions.
    /// </summary>
    private static void WriteLicense(BitWriter writer, ILicense license)
    {
        bool extended = license.SupportExpireDate.HasValue;
        // A support expire date switches to record type 14 with an 8-bit flag field whose fifth
        // bit is set; its top three bits are always zero.
        writer.WriteBits(extended ? 14 : 1, 4);
        writer.WriteBits(Flags(license.Id != null, license.IssueDate.HasValue, license.ExpireDate.HasValue, license.Type != null, extended), extended ? 8 : 4);
        // Unlike the compact header, the full record keeps the id as a string, so any text is
        // allowed.
        if (license.Id != null)
            writer.WriteString(license.Id);

        if (license.IssueDate.HasValue)
            writer.WriteDateTime(license.IssueDate.Value);

        if (license.ExpireDate.HasValue)
            writer.WriteDateTime(license.ExpireDate.Value);

        if (license.Type != null)
            writer.WriteString(license.Type);

        if (extended)
            writer.WriteDateTime(license.SupportExpireDate.Value);

        foreach (string assembly in license.Assemblies)
            WriteAssembly(writer, assembly);

        if (license.Licensee != null)
            WriteLicensee(writer, license.Licensee);

        if (license.Product != null)
            WriteProduct(writer, license.Product);

        foreach (string component in license.Components)
        {
            // A component is a bare record of type 5 followed by its name, with no flag bits.
            writer.WriteBits(5, 4);
            writer.WriteString(component);
        }

        foreach (Field field in license.Fields)
            WriteField(writer, field);

        foreach (Feature feature in license.Features)
            WriteFeature(writer, feature);

        foreach (Restriction restriction in license.Restrictions)
            WriteRestriction(writer, restriction);
    }

    private static void WriteAssembly(BitWriter writer, string assembly)
    {
        AssemblyIdentity identity = AssemblyIdentity.Parse(assembly);
        writer.WriteBits(12, 4);
        // Three flags mark which of version, culture and public key token follow the
        // always-present name.
        writer.WriteBits(Flags(identity.Version != null, identity.Culture != null, identity.PublicKeyToken != null), 3);
        writer.WriteString(identity.Name);
        WriteIfSet(writer, identity.Version);
        WriteIfSet(writer, identity.Culture);
        WriteIfSet(writer, identity.PublicKeyToken);
    }

    private static void WriteLicensee(BitWriter writer, Licensee licensee)
    {
        // The short type-3 record has four flag bits; Url and Data are both null in that case, so
        // their flags are zero and the value fits.
        bool extended = licensee.Url != null || licensee.Data != null;
        writer.WriteBits(extended ? 10 : 3, 4);
        writer.WriteBits(Flags(licensee.Id != null, licensee.Name != null, licensee.ContactInfo != null, licensee.Company != null, licensee.Url != null, licensee.Data != null), extended ? 6 : 4);
        WriteIfSet(writer, licensee.Id);
        WriteIfSet(writer, licensee.Name);
        WriteIfSet(writer, licensee.ContactInfo);
        WriteIfSet(writer, licensee.Company);
        WriteIfSet(writer, licensee.Url);
        if (licensee.Data != null)
            writer.WriteBlob(licensee.Data);
    }

    private static void WriteProduct(BitWriter writer, Product product)
    {
        writer.WriteBits(4, 4);
        writer.WriteBits(Flags(product.Id != null, product.Name != null, product.Version != null, product.Copyright != null, product.Url != null, product.Description != null), 6);
        WriteIfSet(writer, product.Id);
        WriteIfSet(writer, product.Name);
        WriteIfSet(writer, product.Version);
        WriteIfSet(writer, product.Copyright);
        WriteIfSet(writer, product.Url);
        WriteIfSet(writer, product.Description);
    }

    private static void WriteField(BitWriter writer, Field field)
    {
        // An empty name is treated the same as a missing one and is not written.
        bool named = !string.IsNullOrEmpty(field.Name);
        writer.WriteBits(6, 4);
        writer.WriteBits(Flags(field.Id != null, named), 2);
        WriteIfSet(writer, field.Id);
        if (named)
            writer.WriteString(field.Name);

        // A null value is written the same as an empty string, as zero UTF-8 bytes.
        writer.WriteBlob(Encoding.UTF8.GetBytes(field.Value ?? string.Empty));
    }

    private static void WriteFeature(BitWriter writer, Feature feature)
    {
        writer.WriteBits(7, 4);
        writer.WriteBits(Flags(feature.Id != null, feature.ExpireDate.HasValue, feature.Description != null, feature.Key != null, feature.Data != null), 5);
        // The name has no flag and is written whatever its value.
        writer.WriteString(feature.Name);
        WriteIfSet(writer, feature.Id);
        if (feature.ExpireDate.HasValue)
            writer.WriteDateTime(feature.ExpireDate.Value);

        WriteIfSet(writer, feature.Description);
        if (feature.Key != null)
            writer.WriteBlob(feature.Key);

        if (feature.Data != null)
            writer.WriteBlob(feature.Data);
    }

    private static void WriteRestriction(BitWriter writer, Restriction restriction)
    {
        // Matching the exact type means a subclass of a built-in restriction falls through to the
        // custom path and is written by name.
        Type type = restriction.GetType();
        // Type 8 is followed by a 3-bit kind: 1 beta, 2 domain, 3 hardware, 4 trial, 5 or 6 usage,
        // 7 custom.
        writer.WriteBits(8, 4);
        if (type == typeof(BetaRestriction))
        {
            BetaRestriction beta = (BetaRestriction)restriction;
            writer.WriteBits(1, 3);
            WriteRestrictionBase(writer, restriction, beta.BuildType != null, beta.RecentChanges != null);
            WriteIfSet(writer, beta.BuildType);
            WriteIfSet(writer, beta.RecentChanges);
        }
        else if (type == typeof(DomainRestriction))
        {
            DomainRestriction domain = (DomainRestriction)restriction;
            writer.WriteBits(2, 3);
            WriteRestrictionBase(writer, restriction, domain.Domain != null, domain.Role != null);
            WriteIfSet(writer, domain.Domain);
            WriteIfSet(writer, domain.Role);
        }
        else if (type == typeof(HardwareRestriction))
        {
            HardwareRestriction hardware = (HardwareRestriction)restriction;
            writer.WriteBits(3, 3);
            WriteRestrictionBase(writer, restriction, hardware.HardwareKey != null, hardware.Data != null);
            WriteIfSet(writer, hardware.HardwareKey);
            if (hardware.Data != null)
                writer.WriteBlob(hardware.Data);
        }
        else if (type == typeof(TrialRestriction))
        {
            TrialRestriction trial = (TrialRestriction)restriction;
            writer.WriteBits(4, 3);
            // The flags follow the order of the values written below, after the base flag: a trial
            // with only ExpireDays and Terms set and no Id or expiry gives bits 1 and 5, the value
            // 34 in six bits.
            WriteRestrictionBase(writer, restriction, trial.ExpireDays.HasValue, trial.RunCount.HasValue, trial.RunInstances.HasValue, trial.RunTime.HasValue, trial.Terms != null);
            if (trial.ExpireDays.HasValue)
                WriteNumber(writer, trial.ExpireDays.Value);

            if (trial.RunCount.HasValue)
                WriteNumber(writer, trial.RunCount.Value);

            if (trial.RunInstances.HasValue)
                WriteNumber(writer, trial.RunInstances.Value);

            // The run time is stored as its tick count.
            if (trial.RunTime.HasValue)
                writer.WriteInt64(trial.RunTime.Value.Ticks);

            WriteIfSet(writer, trial.Terms);
        }
        else if (type == typeof(UsageRestriction))
        {
            UsageRestriction usage = (UsageRestriction)restriction;
            bool process = usage.ProcessList != null;
            bool hasUsage = !string.IsNullOrEmpty(usage.Usage);
            // Kind 6 marks a usage restriction with a process list; its third flag is then always
            // set.
            writer.WriteBits(process ? 6 : 5, 3);
            if (process)
                WriteRestrictionBase(writer, restriction, hasUsage, usage.CanRunInVirtualEnvironment.HasValue, true);
            else
                WriteRestrictionBase(writer, restriction, hasUsage, usage.CanRunInVirtualEnvironment.HasValue);

            if (hasUsage)
                writer.WriteBit(IsRuntimeUsage(usage.Usage));

            if (usage.CanRunInVirtualEnvironment.HasValue)
                writer.WriteBit(usage.CanRunInVirtualEnvironment.Value);

            WriteIfSet(writer, usage.ProcessList);
        }
        else
        {
            WriteCustomRestriction(writer, restriction);
        }
    }

    private static void WriteCustomRestriction(BitWriter writer, Restriction restriction)
    {
        if (string.IsNullOrEmpty(restriction.Name))
            throw new InvalidOperationException("A custom restriction needs a name to be written.");

        // A custom restriction is identified only by its name, so the reader has to map the name
        // back to a type.
        writer.WriteBits(7, 3);
        writer.WriteString(restriction.Name);
        ILicenseSerializable serializable = restriction as ILicenseSerializable;
        if (serializable == null)
            return;

        byte[] data = WriteParameters(serializable);
        // The length is written even when it is zero; the bytes follow only when there are some.
        writer.WriteInt32(data.Length);
        if (data.Length > 0)
        {
            // Pending bits are flushed before the raw parameter bytes are written.
            writer.FlushBits();
            writer.WriteBytes(data);
        }
    }

    /// <summary>
    /// Writes the flag bits of a restriction (the first tells whether its Id and expiry follow), then those.
    /// </summary>
    private static void WriteRestrictionBase(BitWriter writer, Restriction restriction, params bool[] flags)
    {
        // The base flag is set when either the Id or the expire date is present, and it gates a
        // second 3-bit flag group.
        bool hasBase = restriction.Id != null || restriction.ExpireDate.HasValue;
        bool[] all = new bool[flags.Length + 1];
        all[0] = hasBase;
        Array.Copy(flags, 0, all, 1, flags.Length);
        writer.WriteBits(Flags(all), all.Length);
        if (!hasBase)
            return;

        // The middle bit of this group is always zero.
        writer.WriteBits(Flags(restriction.Id != null, false, restriction.ExpireDate.HasValue), 3);
        WriteIfSet(writer, restriction.Id);
        if (restriction.ExpireDate.HasValue)
            writer.WriteDateTime(restriction.ExpireDate.Value);
    }

    /// <summary>
    /// Compares case-insensitively against two decoded usage names: the first maps to true, the
    /// second to false, and any other value throws.
    /// </summary>
    private static bool IsRuntimeUsage(string usage)
    {
        if (string.Equals(usage, StringDecoder.Decode("", 57591), StringComparison.OrdinalIgnoreCase))
            return true;

        if (string.Equals(usage, StringDecoder.Decode("", 57668), StringComparison.OrdinalIgnoreCase))
            return false;

        throw new InvalidOperationException(string.Format("The usage '{0}' cannot be written in a string license: it holds '{1}' or '{2}'.", usage, StringDecoder.Decode("", 57591), StringDecoder.Decode("", 57668)));
    }

    private static void WriteSignatureProvider(BitWriter writer, ISignatureProvider provider)
    {
        writer.WriteBits(13, 4);
        // The algorithm name is always written; parameters follow only when the provider can
        // serialize them.
        writer.WriteString(provider.AlgorithmName);
        ILicenseSerializable serializable = provider as ILicenseSerializable;
        if (serializable == null)
            return;

        // Flushes pending bits before the parameter blob is written.
        writer.FlushBits();
        writer.WriteBlob(WriteParameters(serializable));
    }

    private static byte[] WriteParameters(ILicenseSerializable serializable)
    {
        MemoryStream stream = new MemoryStream();
        // The array is taken before the writer is disposed, once Flush has pushed every buffered
        // byte into the stream.
        using (BinaryWriter binaryWriter = new BinaryWriter(stream))
        {
            serializable.Write(binaryWriter);
            binaryWriter.Flush();
            return stream.ToArray();
        }
    }

    /// <summary>
    /// Two to the 30th, 1073741824: the first count WriteNumber rejects.
    /// </summary>
    private const uint MaxNumber = 1u << 30;

    /// <summary>
    /// Writes a count in the loader's 7-bit form, which holds 0 to 2^30 - 1.
    /// </summary>
    private static void WriteNumber(BitWriter writer, int value)
    {
        // Negative counts are rejected as well, since the cast to uint would turn them into huge
        // values.
        if (value < 0 || value >= MaxNumber)
            throw new ArgumentOutOfRangeException("value", value, "A string license holds counts from 0 to 2^30 - 1.");

        writer.WriteVarUInt32((uint)value);
    }

    private static void WriteIfSet(BitWriter writer, string value)
    {
        if (value != null)
            writer.WriteString(value);
    }

    /// <summary>
    /// Packs the flags into an integer with argument i at bit i; the caller passes how many low
    /// bits to write, so extra set flags would be cut off.
    /// </summary>
    private static long Flags(params bool[] flags)
    {
        long value = 0;
        for (int i = 0; i < flags.Length; i++)
        {
            if (flags[i])
                value |= 1L << i;
        }

        return value;
    }
}
