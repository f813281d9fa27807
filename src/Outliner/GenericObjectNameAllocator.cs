/*
 * Hands out unique names of the form base.001, base.002 for each base name, skipping any name in
 * the used set (case-insensitive). It keeps a next-number counter per base name and adds every
 * name it returns to the used set, so later calls on the same instance never repeat a name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObjectManager.Outliner
{
    internal sealed class GenericObjectNameAllocator
    {
        private readonly ISet<string> _usedNames;
        private readonly IDictionary<string, int> _nextNumberByBaseName = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        public GenericObjectNameAllocator(IEnumerable<string> usedNames)
        {
            _usedNames = new HashSet<string>(usedNames ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        }

        public string Next(string baseName)
        {
            // A blank base name becomes "Object". Example: with "Box.001" and "Box.002" already
            // used and no counter yet, the loop tries 001 and 002, returns "Box.003" and stores 4
            // as the next number.
            string safeBaseName = string.IsNullOrWhiteSpace(baseName) ? "Object" : baseName.Trim();
            if (!_nextNumberByBaseName.TryGetValue(safeBaseName, out int nextNumber))
                nextNumber = 1;

            string name;
            do
            {
                name = $"{safeBaseName}.{nextNumber:000}";
                nextNumber++;
            } while (_usedNames.Contains(name));

            _nextNumberByBaseName[safeBaseName] = nextNumber;
            _usedNames.Add(name);
            return name;
        }
    }
}
