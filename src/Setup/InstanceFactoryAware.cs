namespace Setup
{
	/// <summary>
	/// An instance that the InstanceFactory creates hands itself the factory through this property.
	/// </summary>
	public interface InstanceFactoryAware
	{
		InstanceFactory InstanceFactory {get; set;}
	}
}
