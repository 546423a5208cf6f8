/*
 * Keyed settings store with typed get and set, a text listing and save.
 */
namespace CalValLib;

public interface IConfig
{
    int Set<T>(string key, T val);
    T Get<T>(string key);
    string List();
    void Save();
}
