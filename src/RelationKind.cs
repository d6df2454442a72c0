namespace DBDPlugin_ModelGenerator
{
	/// <summary>
	/// The kinds of relation, by the numbers that a DBDesigner 4 model writes in RELATION/@Kind
	/// (3, n:m, is never generated).
	/// </summary>
	public enum RelationKind
	{
		OneToOneIdentifying = 0,
		OneToManyIdentifying = 1,
		OneToManyNonIdentifying = 2,
		Generalization = 4,
		OneToOneNonIdentifying = 5
	}
}
