internal sealed class PairFilter : Filter {
	private readonly FilterKind kind;
	private readonly Criteria criteria;
	public override Expression ToCondition() {
		return new CompositeNode(kind, criteria);
	}
}
