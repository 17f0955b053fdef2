/*
 * Internal contract for models that load and save their own state.
 */
namespace SeltaDex.Models
{
    internal interface ISerializableModel
    {
        void Load();

        void Save();
    }
}
