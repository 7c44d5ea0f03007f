internal sealed class LicenseChain : Filter
{
	private readonly CompositeBase content;

	public LicenseChain(CompositeBase designer)
	{
		if (designer == null)
			throw new System.ArgumentNullException(StringDecoder.czp("", 59352));
		this.content = designer;
	}

	public LicenseChain(BigInteger options)
	{
		if (options == null)
			throw new System.ArgumentNullException(StringDecoder.czp("", 58020));
		this.content = new CompositeNode(new Filter[]
			{
				new Criteria(1),
				new NodeWrapper( options.bil() ),
			});
	}

	public LicenseChain(BigInteger options, Filter options2)
		: this(options, default(FilterKind), options2)
	{ }

	public LicenseChain(BigInteger options, FilterKind options1, Filter options2)
	{
		if (options == null)
			throw new System.ArgumentNullException(StringDecoder.czp("", 58020));
		var temp = new FilterList(new Filter[]
			{
				new Criteria(1),
				new NodeWrapper( options.bil() ),
			});
		if (options2 != null)
		{
			temp.cbu(new Filter[]
				{
					new NodeOption(true, 0, options2),
				});
		}
		if (options1 != null)
		{
			temp.cbu(new Filter[]
				{
					new NodeOption(true, 1, (Filter)options1),
				});
		}
		this.content = new CompositeNode(temp);
	}

	public BigInteger GetSourceEntry()
	{
		var temp = (EntryRef)(object)this.content[1];
		return new BigInteger(1, temp.__n8b1a86ab4b2d60b32c48a732());
	}

	public FilterKind GetFilterNode()
	{
		return (FilterKind)(object)this.FindNode(1);
	}

	public Expression GetRootNode()
	{
		return this.FindNode(0);
	}

	private Expression FindNode(int option)
	{
		foreach (var item in this.content)
		{
			var node = ((Filter)item).GetNode();
			if (node is ContextNode)
			{
				var temp = (ContextNode)node;
				if (temp.elr == option)
					return temp.cdq();
			}
		}
		return default(Expression);
	}

	public override Expression GetNode()
	{
		return this.content;
	}
}
