using Phoera.Binding;

namespace iChat
{
	/// <summary>
	/// The platform's model determiner handed to Phoera.Binding at start.
	/// </summary>
	public class AndroidModelDeterminer : IModelDeterminer
	{
	}
}
