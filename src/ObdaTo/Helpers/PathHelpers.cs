/*
 * Replaces each character listed in Constants.RESERVED_CHARACTERS in a file name with
 * Constants.CHARACTER_REPLACE_RESERVED; null or empty names come back unchanged.
 */
namespace ObdaTo.Helpers
{
    internal static class PathHelpers
    {
        public static string RemoveReservedCharacters(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                return fileName;
            }

            var ret = fileName;
            foreach (var rch in Constants.RESERVED_CHARACTERS)
            {
                ret = ret.Replace(rch, Constants.CHARACTER_REPLACE_RESERVED);
            }

            return ret;
        }
    }
}
