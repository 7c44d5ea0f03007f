using System;
using System.Xml;
using Babel.Licensing;

/// <summary>
///     This is a serialized object representing a TrialRestriction
/// </summary>
internal sealed class TrialRestrictionSerializer : LicenseSerializerLocator, ILicenseSerializable
{
	#region Instance Variables
	private readonly TrialRestriction ReText;
	#endregion

	#region Constructors
	/// <summary>
	///     Creates an instance of this object serialized from the passed in restriction
	/// </summary>
	/// <param name="restriction">
	///     The restriction to serialize
	/// </param>
	public TrialRestrictionSerializer(TrialRestriction restriction) : base(restriction)
	{
		ReText = restriction;
	}
	#endregion

	#region ILicenseSerializable Members
	/// <summary>
	///     Read in the instance data from the context object according to the serializer
	/// </summary>
	/// <param name="context">
	///     The context. This is the object in the format expected by the
	///     serializer
	/// </param>
	public void Read(object context)
	{
		XmlReader reader;

		reader = context as XmlReader;
		if (reader == null)
		{
			return;
		}
		while (reader.Read())
		{
			if (reader.NodeType != XmlNodeType.Element)
			{
				continue;
			}
			if (reader.Name == StringDecoder.Decode("", 61671))
			{
				for (int index = 0; index < reader.AttributeCount; index++)
				{
					reader.MoveToAttribute(index);
					if (IsReservedAttribute(reader))
					{
						continue;
					}
					string name = reader.Name;
					if (name == StringDecoder.Decode("", 59739))
					{
						ReText.ExpireDays = new int?(XmlConvert.ToInt32(reader.Value));
					}
					else if (name == StringDecoder.Decode("", 58061))
					{
						ReText.RunInstances = new int?(XmlConvert.ToInt32(reader.Value));
					}
					else if (name == StringDecoder.Decode("", 58174))
					{
						ReText.RunCount = new int?(XmlConvert.ToInt32(reader.Value));
					}
					else if (name == StringDecoder.Decode("", 62868))
					{
						ReText.RunTime = new TimeSpan?(XmlConvert.ToTimeSpan(reader.Value));
					}
				}
			}
			else if (reader.Name == StringDecoder.Decode("", 58382))
			{
				ReText.Terms = GetTerms(reader);
			}
		}
	}

	/// <summary>
	///     Serialize the instance to the context object
	/// </summary>
	/// <param name="context">
	///     The context. This is the object in the format expected by the
	///     serializer.
	/// </param>
	public void Write(object context)
	{
		XmlWriter writer;
		writer = context as XmlWriter;
		if (writer == null)
		{
			return;
		}

		int? nex;
		nex = ReText.ExpireDays;
		if (nex.HasValue)
		{
			writer.WriteAttributeString(StringDecoder.Decode("", 59739), XmlConvert.ToString(nex.Value));
		}
		nex = ReText.RunInstances;
		if (nex.HasValue)
		{
			writer.WriteAttributeString(StringDecoder.Decode("", 58061), XmlConvert.ToString(nex.Value));
		}
		nex = ReText.RunCount;
		if (nex.HasValue)
		{
			writer.WriteAttributeString(StringDecoder.Decode("", 58174), XmlConvert.ToString(nex.Value));
		}
		TimeSpan? rg;
		rg = ReText.RunTime;
		if (rg.HasValue)
		{
			writer.WriteAttributeString(StringDecoder.Decode("", 62868), XmlConvert.ToString(rg.Value));
		}
		if (!ByteUtilities.IsBlank(ReText.Terms))
		{
			writer.WriteElementString(StringDecoder.Decode("", 58382), ReText.Terms);
		}
	}
	#endregion
}

/// <summary>
///     This is a serialized object representing a UsageRestriction
/// </summary>
internal sealed class UsageRestrictionSerializer : LicenseSerializerLocator, ILicenseSerializable
{
	#region Instance Variables
	private readonly UsageRestriction ReText;
	#endregion

	#region Constructors
	/// <summary>
	///     Creates an instance of this object serialized from the passed in restriction
	/// </summary>
	/// <param name="restriction">
	///     The restriction to serialize
	/// </param>
	public UsageRestrictionSerializer(UsageRestriction restriction) : base(restriction)
	{
		ReText = restriction;
	}
	#endregion

	#region ILicenseSerializable Members
	/// <summary>
	///     Read in the instance data from the context object according to the serializer
	/// </summary>
	/// <param name="context">
	///     The context. This is the object in the format expected by the
	///     serializer
	/// </param>
	public void Read(object context)
	{
		XmlReader reader;

		reader = context as XmlReader;
		if (reader == null)
		{
			return;
		}
		while (reader.Read())
		{
			if (reader.NodeType != XmlNodeType.Element)
			{
				continue;
			}
			if (reader.Name == StringDecoder.Decode("", 61671))
			{
				for (int index = 0; index < reader.AttributeCount; index++)
				{
					reader.MoveToAttribute(index);
					if (IsReservedAttribute(reader))
					{
						continue;
					}
					string name = reader.Name;
					if (name == StringDecoder.Decode("", 57739))
					{
						ReText.CanRunInVirtualEnvironment = new bool?(XmlConvert.ToBoolean(reader.Value));
					}
					else if (name == StringDecoder.Decode("", 59116))
					{
						ReText.CanRunInVirtualEnvironment = new bool?(XmlConvert.ToBoolean(reader.Value));
					}
					else if (name == StringDecoder.Decode("", 58265))
					{
						ReText.Usage = reader.Value;
					}
				}
			}
			else if (reader.Name == StringDecoder.Decode("", 57376))
			{
				ReText.ProcessList = GetTerms(reader);
			}
		}
	}

	/// <summary>
	///     Serialize the instance to the context object
	/// </summary>
	/// <param name="context">
	///     The context. This is the object in the format expected by the
	///     serializer.
	/// </param>
	public void Write(object context)
	{
		XmlWriter writer;

		writer = context as XmlWriter;
		if (writer == null)
		{
			return;
		}
		if (!ByteUtilities.IsBlank(ReText.Usage))
		{
			writer.WriteAttributeString(StringDecoder.Decode("", 58265), ReText.Usage);
		}

		bool? bty;
		bty = ReText.CanRunInVirtualEnvironment;
		if (bty.HasValue)
		{
			writer.WriteAttributeString(StringDecoder.Decode("", 59116), XmlConvert.ToString(bty.Value));
		}
		if (!ByteUtilities.IsBlank(ReText.ProcessList))
		{
			writer.WriteElementString(StringDecoder.Decode("", 57376), ReText.ProcessList);
		}
	}
	#endregion
}
