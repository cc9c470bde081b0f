/*
 * Saves and loads a value of T, using a path set through SetPath.
 */
namespace SelveNor.Services
{
    public interface ISerializer<T>
    {
        void Save(T value);

        T Load();

        void SetPath(string path);
    }
}
