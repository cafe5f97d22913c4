// Stand-in for the host platform (an in-memory item model): content packages (.icp/.ipj), a
// subtree of items written to and read from a JSON file.
//
// File format:
// { "items": [ { "parent": "<FQN of the property holding the item, \"\" for the root>",
//                "type": "<item type PhysicalFqn, e.g. System:Folder>", "name": "...",
//                "displayName": "...", "description": "...",
//                "values": { "<property>": <value>, ... },
//                "children": { "<collection property, \"\" for a folder's children>": [ <item without parent>, ... ] } } ] }
// Only "type" and "name" are required.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TELVEVIO.InfoPlatform.Core.Collections;

namespace TELVEVIO.InfoPlatform.Core
{
    public enum ImportDirective
    {
        UpdateExisting,
        OverwriteExisting
    }

    public static class ContentPackageImportExporter
    {
        /// <summary>Writes the items at the given FQNs, with their subtrees, to the file.</summary>
        public static void Export(string file, string[] fqns, ImportDirective directive)
        {
            var items = new JArray();
            lock (Model.Sync)
            {
                foreach (var fqn in fqns)
                {
                    if (Item.GetInstance(fqn) is ItemNode item)
                    {
                        var json = ToJson(item);
                        json.AddFirst(new JProperty("parent", item.Owner.FullyQualifiedName));
                        items.Add(json);
                    }
                }
            }

            File.WriteAllText(file, new JObject(new JProperty("items", items)).ToString(Formatting.Indented));
        }

        /// <summary>
        /// Reads the file: an item that exists gets the file's values, a missing one is created
        /// (items whose parent or type is unknown are skipped), then the same for its children.
        /// Both directives do this.
        /// </summary>
        public static void Import(string file, ImportDirective directive)
        {
            JObject package;
            using (var reader = new JsonTextReader(new StreamReader(file)) { DateParseHandling = DateParseHandling.None })
            {
                package = JObject.Load(reader);
            }

            foreach (JObject json in package["items"] ?? new JArray())
            {
                if (Property.GetProperty((string)json["parent"] ?? string.Empty) is PropertyNode parent)
                {
                    ImportItem(parent, json);
                }
            }
        }

        private static JObject ToJson(ItemNode item)
        {
            var values = new JObject();
            foreach (var property in item.Props.Where(p => !p.IsCollection && p.StoredValue != null))
            {
                values.Add(property.Name, JToken.FromObject(property.StoredValue));
            }

            var children = new JObject();
            var collections = item.Props.Where(p => p.IsCollection).ToList();
            if (item.Children != null) collections.Insert(0, item.Children);
            foreach (var collection in collections.Where(c => c.Items.Count > 0))
            {
                children.Add(collection.Name, new JArray(collection.Items.Select(ToJson)));
            }

            return new JObject(
                new JProperty("type", item.Type.PhysicalFqn),
                new JProperty("name", item.Name),
                new JProperty("displayName", item.DisplayName),
                new JProperty("description", item.Description),
                new JProperty("values", values),
                new JProperty("children", children));
        }

        private static void ImportItem(PropertyNode parent, JObject json)
        {
            var name = (string)json["name"];
            var values = new NamedValueBag();
            foreach (var value in (json["values"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
            {
                values.Add(value.Name, value.Value is JValue plain ? plain.Value : value.Value.ToString());
            }

            var item = parent.Find(name);
            if (item == null)
            {
                var type = Model.FindType((string)json["type"] ?? string.Empty);
                if (type == null) return;
                item = Model.CreateItem(parent, type, name, (string)json["displayName"], (string)json["description"], values);
            }
            else
            {
                foreach (var value in values) Model.SetValue(item.GetProperty(value.Key, true), value.Value);
            }

            foreach (var collection in (json["children"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
            {
                var property = collection.Name.Length == 0 ? item.Children : item.GetProperty(collection.Name);
                if (property == null || !property.IsCollection) continue;
                foreach (JObject child in collection.Value) ImportItem(property, child);
            }
        }
    }
}
