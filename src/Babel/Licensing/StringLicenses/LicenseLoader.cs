/// <summary>
/// Turns a license key string into a list of license objects and keeps the signed bytes, the
/// signature and the signature provider found in it. Load strips separators, picks a text encoding
/// if none was given, and decodes the text to bytes. It XORs everything after a leading mask with
/// that mask, then reads a bit stream of 4-bit record codes. Header codes start a new license and
/// later codes fill in the most recent one. After the terminating code it aligns to a byte and
/// reads the length-prefixed signature. The bytes between the mask and the signature are kept as
/// LicenseData.
/// </summary>
internal sealed class LicenseLoader : ILicenseSource
{
   private Babel.Licensing.ILicenseFactory factory;
   private Babel.Licensing.IEncoding encoding;
   private Babel.Licensing.ISignatureProvider signatureProvider;
   /// <summary>
   /// Only replaced as a whole when a Load succeeds, so a failed Load leaves the previous result
   /// visible through LicenseList.
   /// </summary>
   private System.Collections.Generic.List<Babel.Licensing.ILicense> licenses;
   /// <summary>
   /// Decoded and unmasked payload bytes from the end of the mask up to, but not including, the
   /// aligned signature length prefix.
   /// </summary>
   private byte[] licenseData;
   private byte[] signature;
   public Babel.Licensing.ISignatureProvider SignatureProvider
   {
      get => signatureProvider;
   }
   public byte[] Signature
   {
      get => signature;
   }
   public byte[] LicenseData
   {
      get => licenseData;
   }
   public byte[] SignatureBytes
   {
      get => signature;
   }
   public bool HasSignature
   {
      get
      {
         if (signature != null)
            return signature.Length != 0;

         return false;
      }
   }
   /// <summary>
   /// Number of leading decoded bytes used as the XOR mask. Zero turns masking off, and the decoded
   /// data must still be longer than this value.
   /// </summary>
   private int maskSize;
   public int MaskSize
   {
      get => maskSize;
      set => maskSize = value;
   }
   public System.Collections.Generic.IList<Babel.Licensing.ILicense> LicenseList
   {
      get => licenses;
   }
   System.Collections.Generic.IEnumerable<Babel.Licensing.ILicense> ILicenseSource.Licenses
   {
      get => LicenseList;
   }
   public LicenseLoader(Babel.Licensing.ILicenseFactory factory) : this(factory, null)
   {
   }
   public LicenseLoader(Babel.Licensing.ILicenseFactory factory, Babel.Licensing.IEncoding encoding)
   {
      // Set before any Load call, so callers can change MaskSize between construction and loading.
      MaskSize = Babel.Licensing.StringLicense.DefaultMaskSize;
      this.factory = factory;
      licenses = new System.Collections.Generic.List<Babel.Licensing.ILicense>();
      // May be null. NormalizeText then detects an encoding on the first Load, and that choice is
      // kept for every later Load on this instance.
      this.encoding = encoding;
   }

   public void Load(string text)
   {
      if (text == null)
         throw new System.ArgumentNullException(StringDecoder.Decode("▅", 59977));

      // Results go into a fresh list so that licenses is only swapped once the whole parse has
      // succeeded.
      System.Collections.Generic.List<Babel.Licensing.ILicense> list = new System.Collections.Generic.List<Babel.Licensing.ILicense>();
      try
      {
         ParseLicenses(list, text);
         licenses = list;
      }

      catch (System.Exception ex)
      {
         // Licensing errors are rethrown unchanged so their status survives. Any other failure,
         // such as a stream read past the end or a NotSupportedException from
         // ReadSignatureProvider, is wrapped as BadLicenseFormat.
         if (ex is Babel.Licensing.BabelLicenseException)
            throw;

         throw LicenseErrors.BadLicenseFormat.ToException(ex);
      }
   }

   private void ParseLicenses(System.Collections.Generic.List<Babel.Licensing.ILicense> list, string text)
   {
      // Normalization must run first because it may assign the encoding that DecodeLicenses uses.
      string normalized = NormalizeText(text);
      DecodeLicenses(list, normalized);
   }

   private string NormalizeText(string text)
   {
      // Builds a copy with every '-' and every control character removed. For example,
      // "ABCD-EFGH\r\n" becomes "ABCDEFGH", so line breaks and grouping dashes in a pasted key are
      // ignored.
      System.Text.StringBuilder builder = new System.Text.StringBuilder();
      for (int i = 0; i < text.Length; i++)
      {
         char c = text[i];
         if (c == '-')
            continue;

         if (!char.IsControl(c))
            builder.Append(c);
      }

      string stripped = builder.ToString();
      if (encoding == null)
      {
         // Base32 is tried on the stripped text before Ascii85. If neither accepts the text, the
         // format is rejected and no encoding is stored.
         if (Babel.Licensing.Base32Encoding.CanDecode(stripped))
            encoding = new Babel.Licensing.Base32Encoding();

         else if (Babel.Licensing.Ascii85Encoding.CanDecode(text))
            encoding = new Babel.Licensing.Ascii85Encoding();

         else
            throw new Babel.Licensing.BabelLicenseException(Babel.Licensing.LicenseStatus.BadLicenseFormat);
      }

      // An encoding that treats '-' as data gets the untouched input text back, so dashes and
      // control characters are not stripped for it.
      if (encoding.IsValidChar('-'))
         return text;

      return stripped;
   }

   private void DecodeLicenses(System.Collections.Generic.IList<Babel.Licensing.ILicense> list, string text)
   {
      // All further reads work on this byte array. The mask bytes stay at its start and are
      // skipped by the reader below.
      byte[] data = encoding.Decode(text);
      // Requires at least one byte beyond the mask. With MaskSize 4, a 4-byte result throws here,
      // and so does an empty result when MaskSize is 0.
      if (data.Length <= MaskSize)
         throw new Babel.Licensing.BabelLicenseException(Babel.Licensing.LicenseStatus.BadLicenseFormat);

      if (MaskSize > 0)
      {
         // The mask is copied out because it is taken from the start of data itself, which the
         // transform is handed along with the offset MaskSize and the count of remaining bytes.
         byte[] mask = new byte[MaskSize];
         System.Array.Copy(data, mask, MaskSize);
         ByteUtilities.XorTransform(data, mask, MaskSize, data.Length - MaskSize);
      }

      using (StreamBinaryReader reader = new StreamBinaryReader(new System.IO.MemoryStream(data)))
      {
         // Skips the mask so that the bit reader starts at the first record code.
         reader.ReadBytes(MaskSize);
         bool pending = false;
         bool done;
         // The first code is read before the loop. A leading 0 still runs one pass of the switch,
         // and 0 falls to the default branch and throws.
         int type = (int)reader.ReadBits(4);
         // A placeholder so that record codes arriving before any header have a target. That
         // placeholder is never added to the list.
         Babel.Licensing.StringLicense license = new Babel.Licensing.StringLicense(text);
         do
         {
            done = false;
            switch (type)
            {
               case 1:
                  // Codes 1, 14 and 9 each start a new license, and each later record code is
                  // applied to this newest one.
                  license = new Babel.Licensing.StringLicense(text);
                  ReadLicenseHeader(license, reader);
                  pending = true;
                  break;

               case 14:
                  license = new Babel.Licensing.StringLicense(text);
                  ReadExtendedLicenseHeader(license, reader);
                  pending = true;
                  break;

               case 9:
                  license = new Babel.Licensing.StringLicense(text);
                  ReadCompactLicenseHeader(license, reader);
                  pending = true;
                  // A compact header ends record parsing right after it. No further codes are
                  // read, and the signature follows directly.
                  done = true;
                  break;

               case 2:
                  ReadAssembly(license, reader);
                  break;

               case 12:
                  ReadAssemblyIdentity(license, reader);
                  break;

               case 3:
                  ReadLicensee(license, reader);
                  break;

               case 4:
                  ReadProduct(license, reader);
                  break;

               case 5:
                  ReadComponent(license, reader);
                  break;

               case 6:
                  ReadField(license, reader);
                  break;

               case 7:
                  ReadFeature(license, reader);
                  break;

               case 8:
                  ReadRestriction(license, reader);
                  break;

               case 10:
                  ReadExtendedLicensee(license, reader);
                  break;

               case 11:
                  ReadIndexedRestriction(license, reader);
                  break;

               case 13:
                  ReadSignatureProvider(license, reader);
                  break;

               default:
                  throw new Babel.Licensing.BabelLicenseException(Babel.Licensing.LicenseStatus.BadLicenseFormat);
            }

            if (pending)
            {
               // The license is added right after its header is read, so later records change an
               // object that is already in the list.
               list.Add(license);
               pending = false;
            }

            if (done)
               break;

            // Code 0 ends the loop. Codes 15 and any others not handled above throw in the default
            // branch.
            type = (int)reader.ReadBits(4);
         }
         while (type != 0);

         // ReadSignature returns the absolute stream position of the signature, and subtracting
         // the mask gives the payload length. For example, with a 4-byte mask and a signature at
         // position 30, bytes 4 through 29 are copied, which is 26 bytes.
         int length = ReadSignature(license, reader) - MaskSize;
         licenseData = new byte[length];
         System.Array.Copy(data, MaskSize, licenseData, 0, length);
      }
   }

   private void ReadLicenseHeader(Babel.Licensing.StringLicense license, StreamBinaryReader reader)
   {
      // Four presence bits, where bit n set means the nth optional field follows in the order
      // shown. For example, flags 0b1001 reads Id and Type only.
      int flags = (int)reader.ReadBits(4);
      if (IsBitSet(flags, 0))
         license.Id = reader.ReadString();

      if (IsBitSet(flags, 1))
         license.IssueDate = reader.ReadDosDateTime();

      if (IsBitSet(flags, 2))
         license.ExpireDate = reader.ReadDosDateTime();

      if (IsBitSet(flags, 3))
         license.Type = reader.ReadString();
   }

   private void ReadExtendedLicenseHeader(Babel.Licensing.StringLicense license, StreamBinaryReader reader)
   {
      // Same layout as the plain header but with an 8-bit flag field. Bit 4 adds
      // SupportExpireDate, and bits 5 to 7 are read but never used.
      int flags = (int)reader.ReadBits(8);
      if (IsBitSet(flags, 0))
         license.Id = reader.ReadString();

      if (IsBitSet(flags, 1))
         license.IssueDate = reader.ReadDosDateTime();

      if (IsBitSet(flags, 2))
         license.ExpireDate = reader.ReadDosDateTime();

      if (IsBitSet(flags, 3))
         license.Type = reader.ReadString();

      if (IsBitSet(flags, 4))
         license.SupportExpireDate = reader.ReadDosDateTime();
   }

   private void ReadCompactLicenseHeader(Babel.Licensing.StringLicense license, StreamBinaryReader reader)
   {
      int flags = (int)reader.ReadBits(4);
      // The Id is stored as a 7-bit variable-length integer and turned into its decimal string.
      if (IsBitSet(flags, 0))
         license.Id = reader.Read7BitEncodedUInt32().ToString();

      // Unlike the other headers, this one uses a date-only value and has no IssueDate.
      if (IsBitSet(flags, 1))
         license.ExpireDate = reader.ReadDosDate();

      Babel.Licensing.TrialRestriction trial = new Babel.Licensing.TrialRestriction();
      bool hasTrial = IsBitSet(flags, 2);
      // Bit 2 carries only a trial day count, which is wrapped in a TrialRestriction and added to
      // the license.
      if (hasTrial)
         trial.ExpireDays = (int)reader.Read7BitEncodedUInt32();

      if (hasTrial)
         license.Restrictions.Add(trial);

      if (IsBitSet(flags, 3))
         license.Type = reader.ReadString();
   }

   private void ReadAssembly(Babel.Licensing.StringLicense license, StreamBinaryReader reader)
   {
      string name = reader.ReadString();
      string version = reader.ReadString();
      // Culture and PublicKeyToken are read after name and version, so all four strings are always
      // consumed. The identity is only added if its string form is non-empty.
      string assembly = new AssemblyIdentity(name, version){Culture = reader.ReadString(), PublicKeyToken = reader.ReadString()}.ToString();
      if (!string.IsNullOrEmpty(assembly))
         license.Assemblies.Add(assembly);
   }

   private void ReadAssemblyIdentity(Babel.Licensing.StringLicense license, StreamBinaryReader reader)
   {
      // The name is always present. The three flag bits mark optional version, culture and token,
      // read in that order.
      int flags = (int)reader.ReadBits(3);
      AssemblyIdentity identity = new AssemblyIdentity(reader.ReadString());
      if (IsBitSet(flags, 0))
         identity.Version = reader.ReadString();

      if (IsBitSet(flags, 1))
         identity.Culture = reader.ReadString();

      if (IsBitSet(flags, 2))
         identity.PublicKeyToken = reader.ReadString();

      string assembly = identity.ToString();
      if (!string.IsNullOrEmpty(assembly))
         license.Assemblies.Add(assembly);
   }

   private void ReadLicensee(Babel.Licensing.StringLicense license, StreamBinaryReader reader)
   {
      // The Licensee is replaced and not merged, so a second licensee record discards the first.
      int flags = (int)reader.ReadBits(4);
      Babel.Licensing.Licensee licensee = new Babel.Licensing.Licensee();
      if (IsBitSet(flags, 0))
         licensee.Id = reader.ReadString();

      if (IsBitSet(flags, 1))
         licensee.Name = reader.ReadString();

      if (IsBitSet(flags, 2))
         licensee.ContactInfo = reader.ReadString();

      if (IsBitSet(flags, 3))
         licensee.Company = reader.ReadString();

      license.Licensee = licensee;
   }

   private void ReadExtendedLicensee(Babel.Licensing.StringLicense license, StreamBinaryReader reader)
   {
      // Same as ReadLicensee, with two more flag bits for Url and raw Data.
      int flags = (int)reader.ReadBits(6);
      Babel.Licensing.Licensee licensee = new Babel.Licensing.Licensee();
      if (IsBitSet(flags, 0))
         licensee.Id = reader.ReadString();

      if (IsBitSet(flags, 1))
         licensee.Name = reader.ReadString();

      if (IsBitSet(flags, 2))
         licensee.ContactInfo = reader.ReadString();

      if (IsBitSet(flags, 3))
         licensee.Company = reader.ReadString();

      if (IsBitSet(flags, 4))
         licensee.Url = reader.ReadString();

      if (IsBitSet(flags, 5))
         licensee.Data = reader.ReadLengthPrefixedBytes();

      license.Licensee = licensee;
   }

   private void ReadProduct(Babel.Licensing.StringLicense license, StreamBinaryReader reader)
   {
      // As with the licensee, a later product record replaces the whole Product.
      int flags = (int)reader.ReadBits(6);
      Babel.Licensing.Product product = new Babel.Licensing.Product();
      if (IsBitSet(flags, 0))
         product.Id = reader.ReadString();

      if (IsBitSet(flags, 1))
         product.Name = reader.ReadString();

      if (IsBitSet(flags, 2))
         product.Version = reader.ReadString();

      if (IsBitSet(flags, 3))
         product.Copyright = reader.ReadString();

      if (IsBitSet(flags, 4))
         product.Url = reader.ReadString();

      if (IsBitSet(flags, 5))
         product.Description = reader.ReadString();

      license.Product = product;
   }

   private void ReadComponent(Babel.Licensing.StringLicense license, StreamBinaryReader reader)
   {
      string component = reader.ReadString();
      // Empty component names are read but dropped.
      if (!string.IsNullOrEmpty(component))
         license.Components.Add(component);
   }

   private void ReadField(Babel.Licensing.StringLicense license, StreamBinaryReader reader)
   {
      int flags = (int)reader.ReadBits(2);
      // A missing id stays null, while a missing name becomes an empty string. The value bytes are
      // always present and are read as UTF-8.
      string id = null;
      if (IsBitSet(flags, 0))
         id = reader.ReadString();

      string name = string.Empty;
      if (IsBitSet(flags, 1))
         name = reader.ReadString();

      byte[] bytes = reader.ReadLengthPrefixedBytes();
      string value = System.Text.Encoding.UTF8.GetString(bytes, 0, bytes.Length);
      Babel.Licensing.Field field = new Babel.Licensing.Field(name, value);
      field.Id = id;
      license.Fields.Add(field);
   }

   private void ReadFeature(Babel.Licensing.StringLicense license, StreamBinaryReader reader)
   {
      int flags = (int)reader.ReadBits(5);
      // The feature name is read before the optional fields and is not governed by any flag.
      Babel.Licensing.Feature feature = new Babel.Licensing.Feature(reader.ReadString());
      if (IsBitSet(flags, 0))
         feature.Id = reader.ReadString();

      if (IsBitSet(flags, 1))
         feature.ExpireDate = reader.ReadDosDateTime();

      if (IsBitSet(flags, 2))
         feature.Description = reader.ReadString();

      if (IsBitSet(flags, 3))
         feature.Key = reader.ReadLengthPrefixedBytes();

      if (IsBitSet(flags, 4))
         feature.Data = reader.ReadLengthPrefixedBytes();

      license.Features.Add(feature);
   }

   private void ReadRestriction(Babel.Licensing.StringLicense license, StreamBinaryReader reader)
   {
      Babel.Licensing.Restriction restriction = null;
      int type = (int)reader.ReadBits(3);
      // Codes 1 to 7 choose the restriction kind. Code 0 consumes no further bits and adds
      // nothing.
      switch (type)
      {
         case 1:
            restriction = ReadBetaRestriction(reader);
            break;

         case 2:
            restriction = ReadDomainRestriction(reader);
            break;

         case 3:
            restriction = ReadHardwareRestriction(reader);
            break;

         case 4:
            restriction = ReadTrialRestriction(reader);
            break;

         case 5:
            restriction = ReadUsageRestriction(reader);
            break;

         case 6:
            restriction = ReadProcessUsageRestriction(reader);
            break;

         case 7:
            restriction = ReadCustomRestriction(reader);
            break;
      }

      if (restriction != null)
         license.Restrictions.Add(restriction);
   }

   private void ReadIndexedRestriction(Babel.Licensing.StringLicense license, StreamBinaryReader reader)
   {
      Babel.Licensing.Restriction restriction = null;
      int type = (int)reader.ReadBits(3);
      // Shifting by one gives the same code-to-reader mapping as ReadRestriction. Code 0 becomes
      // -1, matches no case, and adds nothing.
      int index = type - 1;
      switch (index)
      {
         case 0:
            restriction = ReadBetaRestriction(reader);
            break;

         case 1:
            restriction = ReadDomainRestriction(reader);
            break;

         case 2:
            restriction = ReadHardwareRestriction(reader);
            break;

         case 3:
            restriction = ReadTrialRestriction(reader);
            break;

         case 4:
            restriction = ReadUsageRestriction(reader);
            break;

         case 5:
            restriction = ReadProcessUsageRestriction(reader);
            break;

         case 6:
            restriction = ReadCustomRestriction(reader);
            break;
      }

      if (restriction != null)
         license.Restrictions.Add(restriction);
   }

   private Babel.Licensing.Restriction ReadBetaRestriction(StreamBinaryReader reader)
   {
      Babel.Licensing.BetaRestriction restriction = new Babel.Licensing.BetaRestriction();
      // In each typed restriction reader, bit 0 marks the shared base fields, which come before
      // the type-specific fields.
      int flags = (int)reader.ReadBits(3);
      if (IsBitSet(flags, 0))
         ReadRestrictionBase(reader, restriction);

      if (IsBitSet(flags, 1))
         restriction.BuildType = reader.ReadString();

      if (IsBitSet(flags, 2))
         restriction.RecentChanges = reader.ReadString();

      return restriction;
   }

   private Babel.Licensing.Restriction ReadDomainRestriction(StreamBinaryReader reader)
   {
      Babel.Licensing.DomainRestriction restriction = new Babel.Licensing.DomainRestriction();
      int flags = (int)reader.ReadBits(3);
      if (IsBitSet(flags, 0))
         ReadRestrictionBase(reader, restriction);

      if (IsBitSet(flags, 1))
         restriction.Domain = reader.ReadString();

      if (IsBitSet(flags, 2))
         restriction.Role = reader.ReadString();

      return restriction;
   }

   private Babel.Licensing.Restriction ReadHardwareRestriction(StreamBinaryReader reader)
   {
      Babel.Licensing.HardwareRestriction restriction = new Babel.Licensing.HardwareRestriction();
      int flags = (int)reader.ReadBits(3);
      if (IsBitSet(flags, 0))
         ReadRestrictionBase(reader, restriction);

      if (IsBitSet(flags, 1))
         restriction.HardwareKey = reader.ReadString();

      if (IsBitSet(flags, 2))
         restriction.Data = reader.ReadLengthPrefixedBytes();

      return restriction;
   }

   private Babel.Licensing.Restriction ReadTrialRestriction(StreamBinaryReader reader)
   {
      Babel.Licensing.TrialRestriction restriction = new Babel.Licensing.TrialRestriction();
      // Six flags for base fields, day, run-count and instance limits, run time as a raw Int64
      // tick count, and terms.
      int flags = (int)reader.ReadBits(6);
      if (IsBitSet(flags, 0))
         ReadRestrictionBase(reader, restriction);

      if (IsBitSet(flags, 1))
         restriction.ExpireDays = (int)reader.Read7BitEncodedUInt32();

      if (IsBitSet(flags, 2))
         restriction.RunCount = (int)reader.Read7BitEncodedUInt32();

      if (IsBitSet(flags, 3))
         restriction.RunInstances = (int)reader.Read7BitEncodedUInt32();

      if (IsBitSet(flags, 4))
         restriction.RunTime = System.TimeSpan.FromTicks(reader.ReadInt64());

      if (IsBitSet(flags, 5))
         restriction.Terms = reader.ReadString();

      return restriction;
   }

   private Babel.Licensing.Restriction ReadUsageRestriction(StreamBinaryReader reader)
   {
      Babel.Licensing.UsageRestriction restriction = new Babel.Licensing.UsageRestriction();
      int flags = (int)reader.ReadBits(3);
      if (IsBitSet(flags, 0))
         ReadRestrictionBase(reader, restriction);

      // The boolean picks one of two fixed usage strings, and no other value can be stored here.
      if (IsBitSet(flags, 1))
         restriction.Usage = reader.ReadBoolean() ? StringDecoder.Decode("▴", 57591) : StringDecoder.Decode("▇", 57668);

      if (IsBitSet(flags, 2))
         restriction.CanRunInVirtualEnvironment = reader.ReadBoolean();

      return restriction;
   }

   private Babel.Licensing.Restriction ReadProcessUsageRestriction(StreamBinaryReader reader)
   {
      Babel.Licensing.UsageRestriction restriction = new Babel.Licensing.UsageRestriction();
      // Same as ReadUsageRestriction plus a fourth flag for ProcessList, and it also produces a
      // UsageRestriction.
      int flags = (int)reader.ReadBits(4);
      if (IsBitSet(flags, 0))
         ReadRestrictionBase(reader, restriction);

      if (IsBitSet(flags, 1))
         restriction.Usage = reader.ReadBoolean() ? StringDecoder.Decode("▴", 57591) : StringDecoder.Decode("▇", 57668);

      if (IsBitSet(flags, 2))
         restriction.CanRunInVirtualEnvironment = reader.ReadBoolean();

      if (IsBitSet(flags, 3))
         restriction.ProcessList = reader.ReadString();

      return restriction;
   }

   private Babel.Licensing.Restriction ReadCustomRestriction(StreamBinaryReader reader)
   {
      string typeName = reader.ReadString();
      // A custom restriction must name its type. The factory then builds it, and a null result is
      // rejected as an error.
      if (typeName.Length == 0)
         throw new Babel.Licensing.BabelLicenseException(Babel.Licensing.LicenseStatus.BadRestrictionFormat);

      Babel.Licensing.Restriction restriction = factory.CreateRestriction(typeName);
      if (restriction == null)
         throw new Babel.Licensing.BabelLicenseException(string.Format(StringDecoder.Decode("᠀", 58687), typeName));

      Babel.Licensing.ILicenseSerializable serializable = restriction as Babel.Licensing.ILicenseSerializable;
      // A restriction that cannot deserialize itself carries no payload, so no length is read for
      // it.
      if (serializable == null)
         return restriction;

      // The Int32 length is read before aligning. The payload is then read from the next byte
      // boundary and handed to the restriction through its own BinaryReader, which limits it to
      // exactly length bytes.
      int length = reader.ReadInt32();
      if (length > 0)
      {
         reader.AlignToByte();
         using (System.IO.BinaryReader binaryReader = new System.IO.BinaryReader(new System.IO.MemoryStream(reader.ReadBytes(length))))
         {
            serializable.Read(binaryReader);
         }
      }

      return restriction;
   }

   private void ReadRestrictionBase(StreamBinaryReader reader, Babel.Licensing.Restriction restriction)
   {
      int flags = (int)reader.ReadBits(3);
      if (IsBitSet(flags, 0))
         restriction.Id = reader.ReadString();

      // The boolean must be consumed to keep the bit position correct for the expire date that
      // follows, but it is not stored.
      if (IsBitSet(flags, 1))
         reader.ReadBoolean();

      if (IsBitSet(flags, 2))
         restriction.ExpireDate = reader.ReadDosDateTime();
   }

   private void ReadSignatureProvider(Babel.Licensing.StringLicense license, StreamBinaryReader reader)
   {
      string algorithm = reader.ReadString();
      // The provider from an earlier record or Load is reused only when its AlgorithmName matches.
      // Otherwise the factory is asked for a new one, and a null result throws.
      Babel.Licensing.ISignatureProvider provider = SignatureProvider;
      if (provider != null && provider.AlgorithmName != algorithm)
         provider = null;

      if (provider == null)
         provider = CreateSignatureProvider(algorithm);

      if (provider == null)
         throw new System.NotSupportedException(string.Format(StringDecoder.Decode("ᠶ", 61813), algorithm));

      ReadSignatureParameters(provider, reader);
      // Stored only after its parameters were read without error, so a failure keeps the previous
      // provider.
      signatureProvider = provider;
   }

   private static void ReadSignatureParameters(Babel.Licensing.ISignatureProvider provider, StreamBinaryReader reader)
   {
      Babel.Licensing.ILicenseSerializable serializable = provider as Babel.Licensing.ILicenseSerializable;
      if (serializable == null)
         return;

      // Parameters start on a byte boundary with a length prefix. An empty block leaves the
      // provider's existing settings unchanged.
      reader.AlignToByte();
      byte[] parameters = reader.ReadLengthPrefixedBytes();
      if (parameters.Length != 0)
      {
         using (System.IO.BinaryReader binaryReader = new System.IO.BinaryReader(new System.IO.MemoryStream(parameters)))
         {
            serializable.Read(binaryReader);
         }
      }
   }

   private Babel.Licensing.ISignatureProvider CreateSignatureProvider(string algorithm)
   {
      // Without a factory no provider can be created, so the caller's null check throws
      // NotSupportedException.
      if (factory == null)
         return null;

      return factory.CreateSignatureProvider(algorithm);
   }

   private int ReadSignature(Babel.Licensing.StringLicense license, StreamBinaryReader reader)
   {
      // The signature is byte-aligned, and the position is taken after alignment so that it marks
      // where the signed payload ends.
      reader.AlignToByte();
      int position = (int)reader.BaseStream.Position;
      signature = reader.ReadLengthPrefixedBytes();
      return position;
   }

   /// <summary>
   /// The shift binds tighter than the '&amp;', so this tests the single bit at index bit. For
   /// example, flags 5 has bits 0 and 2 set.
   /// </summary>
   private static bool IsBitSet(int flags, int bit) => (flags & 1 << bit) != 0;
}
