// Stand-in for Phoera.Binding's ModelDeterminer: keeps the platform's determiner.
namespace Phoera.Binding
{
    public interface IModelDeterminer
    {
    }

    public static class ModelDeterminer
    {
        public static IModelDeterminer Current { get; private set; }

        public static void Init(IModelDeterminer determiner)
        {
            Current = determiner;
        }
    }
}
