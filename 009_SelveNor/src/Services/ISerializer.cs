/*
 * Saves and loads one value of type T; SetPath supplies the path.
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
