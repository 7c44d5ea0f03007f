internal sealed class ForwardingFilter : Filter {
	private readonly Criteria criteria;
	public override Expression ToCondition() {
		return criteria;
	}
}
