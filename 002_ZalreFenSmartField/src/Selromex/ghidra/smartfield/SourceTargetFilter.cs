internal sealed class SourceTargetFilter : Filter {
	private KeyHandle key;
	private EntryRef entry;
	public override Expression ToCondition() {
		return new CompositeNode(key, entry);
	}
}
