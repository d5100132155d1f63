/*
 * Reads and writes key=value lines under [section] headers in one text file, re-reading the whole
 * file on every call so that outside edits are seen. find tracks the section it is in as it scans
 * and gives both the key's line and the insertion point; ReadValue and WriteValue act only on
 * those two results. A missing file reads as no lines, so every key reads as "".
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ObmeTix
{
    class IniHelper
    {
        private string path;

        public IniHelper(string path) {
            this.path = path;
        }

        public string ReadValue(string section, string key) {
            var lines = readLines();
            int sectionEnd;
            var index = find(lines, section, key, out sectionEnd);
            // Only the first '=' splits the line, so for "a=b=c" the value is "b=c". Surrounding
            // spaces are trimmed.
            return index < 0 ? "" : lines[index].Substring(lines[index].IndexOf('=') + 1).Trim();
        }

        public void WriteValue(string section, string key, string value) {
            var lines = readLines();
            int sectionEnd;
            var index = find(lines, section, key, out sectionEnd);
            if (index >= 0) {
                lines[index] = key + "=" + value;
            } else if (sectionEnd >= 0) {
                // sectionEnd is the line after the section's last non-blank line. In "[Global]",
                // "NetworkNoticed=true", "", "[Other]" it is 2, so a new key lands before the
                // blank line that divides the sections.
                lines.Insert(sectionEnd, key + "=" + value);
            } else {
                lines.Add("[" + section + "]");
                lines.Add(key + "=" + value);
            }
            // Rewrites the whole file as UTF-8 without a byte order mark.
            File.WriteAllLines(path, lines, new UTF8Encoding(false));
        }

        private List<string> readLines() {
            return File.Exists(path) ? new List<string>(File.ReadAllLines(path)) : new List<string>();
        }

        //返回键所在行，没有时为-1；sectionEnd为节的末尾（新键插入处），没有该节时为-1
        private int find(List<string> lines, string section, string key, out int sectionEnd) {
            string current = null;
            sectionEnd = -1;
            for (var i = 0; i < lines.Count; i++) {
                var line = lines[i].Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) {
                    current = line.Substring(1, line.Length - 2).Trim();
                    if (current == section) {
                        sectionEnd = i + 1;
                    }
                } else if (current == section) {
                    if (line.Contains("=") && line.Substring(0, line.IndexOf('=')).Trim() == key) {
                        return i;
                    }
                    // Blank lines do not move sectionEnd, so trailing blanks stay after any
                    // inserted key.
                    if (line != "") {
                        sectionEnd = i + 1;
                    }
                }
            }
            return -1;
        }
    }
}
