/*
 * Copies the fields of one pack search hit out of the raw result into typed fields, using
 * fallbacks when a key is absent, such as "Untitled modpack" for the title and 0 for counts. Raw
 * keeps the whole result for anything not copied, and ToString shows only the title.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BloodLauncher
{
    public sealed class PackHit
    {
        public PackHit(object raw)
        {
            Raw = raw;
            Id = J.S(raw, "project_id", string.Empty);
            Slug = J.S(raw, "slug", string.Empty);
            Title = J.S(raw, "title", "Untitled modpack");
            Author = J.S(raw, "author", string.Empty);
            Description = J.S(raw, "description", string.Empty);
            Icon = J.S(raw, "icon_url", string.Empty);
            Downloads = J.N(raw, "downloads", 0L);
            Follows = J.N(raw, "follows", 0L);
            // Each version and category element is turned into text with Convert.ToString; these
            // lists replace the empty ones from the field initializers, which run before the
            // constructor body.
            GameVersions = J.Arr(J.Get(raw, "versions")).Select(Convert.ToString).ToList();
            Categories = J.Arr(J.Get(raw, "categories")).Select(Convert.ToString).ToList();
        }
        public object Raw;
        public string Id, Slug, Title, Author, Description, Icon;
        public long Downloads, Follows;
        public List<string> GameVersions = new List<string>();
        public List<string> Categories = new List<string>();
        public override string ToString() { return Title; }
    }
}
