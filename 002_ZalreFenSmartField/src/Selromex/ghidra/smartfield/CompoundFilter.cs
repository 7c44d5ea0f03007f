internal sealed class CompoundFilter : Filter {
	private readonly Criteria firstCriteria;
	private readonly Criteria secondCriteria;
	private readonly Criteria thirdCriteria;
	private readonly Criteria optionalCriteria;
	private readonly PairFilter pairFilter;
	public override Expression ToCondition() {
		FilterList list = new FilterList(new Filter[]{firstCriteria, secondCriteria, thirdCriteria});
		if (optionalCriteria != null)
		{
			list.cbu(new Filter[]{optionalCriteria});
		}
		if (pairFilter != null)
		{
			list.cbu(new Filter[]{pairFilter});
		}
		return new CompositeNode(list);
	}
}
