namespace NODE.Data;

/// <summary>
/// Marker for the node database context, registered in the service collection.
/// </summary>
public interface INodeDbContext
{
}
