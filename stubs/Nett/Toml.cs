// Stand-in for Nett: the TOML file calls of ServerConfiguration, handed on to Tomlyn.
using System.Collections.Generic;
using System.IO;

namespace Nett
{
    public static class Toml
    {
        public static TomlTable Create() => new TomlTable(new Tomlyn.Model.TomlTable());

        public static TomlTable ReadFile(string path) => new TomlTable(Tomlyn.Toml.ToModel(File.ReadAllText(path), path));

        public static void WriteFile(TomlTable table, string path) => File.WriteAllText(path, Tomlyn.Toml.FromModel(table.Model));
    }

    public class TomlTable
    {
        internal TomlTable(Tomlyn.Model.TomlTable model) => Model = model;

        internal Tomlyn.Model.TomlTable Model { get; }

        // TOML has no null: a null value is not written.
        public void Add(string key, object? value)
        {
            if (value != null)
                Model[key] = value is TomlTable table ? table.Model : value;
        }

        public bool Remove(string key) => Model.Remove(key);

        // Tomlyn gives integers as long and nested tables as TomlTable, an IDictionary<string, object>.
        public IDictionary<string, object> ToDictionary() => Model;
    }
}
