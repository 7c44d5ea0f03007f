internal sealed class RangeFilter : Filter {
	private SourceTargetFilter source;
	private EntryRef lowerBound;
	private EntryRef upperBound;
	public override Expression ToCondition() {
		FilterList list = new FilterList(new Filter[]{source});
		if (lowerBound != null) {
			list.cbu(new Filter[]{new NodeOption(0, (Filter)lowerBound)});
		}
		list.cbu(new Filter[]{new NodeOption(2, (Filter)upperBound)});
		return new CompositeNode(list);
	}
}
