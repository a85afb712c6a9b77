using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace Update_II
{
    /// <summary>
    /// Holds the whole INI file as a list of lines in memory. Every edit changes only this list,
    /// and nothing reaches the disk until Save is called. Blank lines and comment lines are kept as
    /// they are.
    /// </summary>
    class CIni
    {
        // Regualare Expressions (singleline)
        Regex regEntry;                       // Enties, xyz=1234
        Regex regCaption;                     // Captions, [config]

        List<string> lines = new List<string>();       // Zeilen des INI Files
        string FileName = "";

        /// <summary>
        /// Both characters start a comment. The first one is the character commentValue puts in
        /// front of a line.
        /// </summary>
        string CommentCharacters = "#;";
        string regCommentStr = "";

        //
        // *****  CTOR  *****
        //
        #region CTOR
        public CIni()
        {
            // The comment characters are placed inside a regex character class, so every character
            // added here must be valid inside [].
            regCommentStr = "(\\s*[" + this.CommentCharacters + "](?<comment>.*))?";

            // Caption [config]
            this.regCaption = new Regex("^[ \\t]*(\\[(?<caption>([^\\]])+)\\]){1}" + regCommentStr + "$");
            // Entry = value
            this.regEntry =                                 new Regex("^[ \\t]*(?<entry>([^=])+)=(?<value>([^=" + this.CommentCharacters + "])+)" // xyz=1234 ; xyz=1234 # test
                                                            + regCommentStr + "$");
        }
        #endregion
        #region CTOR - Filename
        /// <summary>
        ///     Konstructor. Öffnet ein bestehendes File zum Lesen.
        /// </summary>
        /// <param name="filename">Name des Files.</param>
        /// <exception cref="IOException">Wenn das File nicht geöffnet werden kann.</exception>
        public CIni(string filename)
            : this()
        {
            // A missing file raises an IOException that names the path, and the object is never
            // built.
            if (!File.Exists(filename))
            {
                throw new IOException("File " + filename + "  not found");
            }
            this.FileName = filename;

            // Encoding.Default is the system ANSI code page. Save writes with the same encoding,
            // so reading and then saving keeps the characters unchanged.
            using (StreamReader stream = new StreamReader(FileName, Encoding.Default))
            {
                // einlesen
                while (!stream.EndOfStream)
                {
                    // Trailing whitespace is dropped on reading, so a saved file no longer has it.
                    lines.Add(stream.ReadLine().TrimEnd());
                }
            }
        } // end_of_CIni
        #endregion

        //
        // *****  public helpers *****
        //
        #region public helpers
        #region Save
        /// <summary>
        ///     Speichert die Änderungen im INI-File
        /// </summary>
        public bool Save()
        {
            // An instance made with the parameterless constructor has no file name until fileName
            // is set, and Save writes nothing until then.
            if (FileName == "") return false; 

            try
            {
                // false overwrites the whole file with the current line list.
                using (StreamWriter sw = new StreamWriter(FileName, false, Encoding.Default))
                {
                    foreach (string line in lines)
                    {
                        sw.WriteLine(line);
                    }
                }
            }
            catch (IOException ex)
            {
                throw new IOException("Fehler beim Schreiben der Datei " + fileName, ex);
            }
            catch
            {
                // Any other failure is also raised as an IOException, without the original
                // exception attached.
                throw new IOException("Fehler beim Schreiben der Datei " + fileName);
            }
            return true;
        }
        #endregion

        #region fileName
        /// <summary>
        ///     Gibt den Namen des aktuell geöffneten INI-Files zurück oder setzt ihn.
        /// </summary>
        public string fileName
        {
            get
            {
                return FileName;
            }
            set
            {
                FileName = value;
            }
        } // end of fileName
        #endregion
        #region getDirectory
        /// <summary>
        ///     Gibt das Verzeichnis zurück, in dem das INI-File liegt.
        /// </summary>
        /// <returns>Pfad ohne FileName.</returns>
        public string getDirectory()
        {
            return Path.GetDirectoryName(FileName);
        } // end of getDirectory
        #endregion
        #endregion

        //
        // *****  general helpers *****
        //
        #region SearchCaptionLine
        /// <summary>
        ///     Durchsucht das File nach einem Caption. Liefert die Position im Array zurück
        /// </summary>
        /// <param name="Caption">Caption, nach dem gesucht werden soll.</param>
        /// <param name="CaseSensitive">true: es wird zwischen Groß- und Kleinschreibung unterschieden.</param>
        /// <returns>Position der Caption im Array, oder -1</returns>
        /// <remarks>
        ///     Sucht Zeilen der Form  [name]
        /// </remarks>
        int SearchCaptionLine(string Caption, bool CaseSensitive)
        {
            // The line must be read by regCaption as "[name]", which may be followed by a comment,
            // such as "[config] ;x".
            if (!CaseSensitive) 
                Caption = Caption.ToLower();
            for (int l = 0; l < lines.Count; l++)
            {
                string tmp = CaptionOf(lines[l]);
                if (tmp == null) continue;
                if (!CaseSensitive)
                    tmp = tmp.ToLower();
                if (tmp == Caption)
                    return l;
            } // of for l
            return -1;
        } // end of SearchCaptionLine
        #endregion
        #region SearchEntryLine
        /// <summary>
        ///     Durchsucht die Daten nach einem bestimmten Entry in einem bestimmten Caption
        /// </summary>
        /// <param name="Caption">Caption, in dem gesucht werden soll.</param>
        /// <param name="Entry">Entry, nach dem gesucht werden soll.</param>
        /// <param name="CaseSensitive">true: der Suchstring muß genauso groß geschrieben sein wie hier übergeben.</param>
        /// <returns>Array-Offset oder -1.</returns>
        int SearchEntryLine(string Caption, string Entry, bool CaseSensitive)
        {
            // The caption is always compared in lower case. The entry name and the file line are
            // lowered only when CaseSensitive is false.
            Caption = Caption.ToLower(); // caption always case insensitive
            if (!CaseSensitive)
                Entry = Entry.ToLower();
            // search caption
            int Line = SearchCaptionLine(Caption, false);
            if (Line < 0)
                return -1;
            for (int l = Line + 1; l < lines.Count; l++)
            {
                string tmp = lines[l].Trim();
                if (tmp == "")
                    continue; // emptry line
                if (!CaseSensitive)
                    tmp = tmp.ToLower();
                // The search ends at the next caption, so an entry is found only inside its own
                // section.
                if (tmp.StartsWith("["))
                    return -1; // new caption
                if (Regex.IsMatch(tmp, "^[ \\t]*[" + this.CommentCharacters + "]")) // comment
                    continue; // comment
                // A line matches when its name before the '=' (or the whole line, without '=') is
                // the entry name.
                if (IsEntry(tmp, Entry, CaseSensitive))
                    return l;
            } // of for l
            return -1;
        } // end of SearchEntryLine
        #endregion
        #region CaptionOf
        /// <summary>
        ///     Liefert den Namen des Captions in einer Zeile, oder null, wenn die Zeile kein Caption ist.
        /// </summary>
        string CaptionOf(string line)
        {
            Match m = regCaption.Match(line);
            return m.Success ? m.Groups["caption"].Value.Trim() : null;
        } // end of CaptionOf
        #endregion
        #region IsEntry
        /// <summary>
        ///     Prüft, ob eine Zeile (ohne führende Leerzeichen) den Entry mit genau diesem Namen enthält.
        /// </summary>
        bool IsEntry(string line, string Entry, bool CaseSensitive)
        {
            int sep = line.IndexOf("=");
            return String.Compare(sep < 0 ? line : line.Substring(0, sep).Trim(), Entry, !CaseSensitive) == 0;
        } // end of IsEntry
        #endregion

        //
        // *****  public INI-file functions *****
        //
        #region commentValue
        /// <summary>
        ///     Kommentiert einen Eintrag im INI-File aus (nur Entry, nicht das ganze Caption).
        /// </summary>
        /// <param name="Caption">Caption, in dem der Wert steht, z.B. [config]</param>
        /// <param name="Entry">Entry, der auskommentiert wird, z.B. CurBaudrate</param>
        /// <param name="CaseSensitive">Groß-Kleinschreibung beachten?</param>
        public bool commentValue(string Caption, string Entry, bool CaseSensitive)
        {
            int Pos = SearchEntryLine(Caption, Entry, CaseSensitive);
            if (Pos < 0) return false;
            // A commented line is skipped by SearchEntryLine. setValue uncomments it again only if
            // it is set to the same value.
            lines[Pos] = this.CommentCharacters[0] + lines[Pos];
            return true;
        }
        #endregion
        #region deleteValue
        /// <summary>
        ///     Löscht einen Eintrag im INI-File (nur Entry, nicht das ganze Caption).
        /// </summary>
        /// <param name="Caption">Caption, in dem der Wert steht, z.B. [config]</param>
        /// <param name="Entry">Entry, der gelöscht wird, z.B. CurBaudrate</param>
        /// <param name="CaseSensitive">Groß-Kleinschreibung beachten?</param>
        public bool deleteValue(string Caption, string Entry, bool CaseSensitive)
        {
            int line = SearchEntryLine(Caption, Entry, CaseSensitive);
            if (line < 0) return false;
            // Only the first matching line in the section is removed.
            lines.RemoveAt(line);
            return true;
        }  // end of deleteValue
        #endregion
        #region getValue
        /// <summary>
        ///     Liest einen Eintrag aus dem INI-File (nur den Wert, der hinter dem "=" steht).
        /// </summary>
        /// <param name="Caption">Caption, z.B. [config]</param>
        /// <param name="Entry">Entry, z.B. CurBaudrate</param>
        /// <param name="CaseSensitive">Groß-Kleinschreibung beachten?</param>
        /// <returns>"" wenn der Wert nicht gesetzt ist oder nicht existiert; 
        ///          sonst den gesetzten Wert</returns>
        public string getValue(string Caption, string Entry, bool CaseSensitive)
        {
            int line = SearchEntryLine(Caption, Entry, CaseSensitive);
            if (line < 0) return "";
            // The value starts after the first '=' and ends before a comment character. A missing
            // entry, an entry without '=' and an empty value all give "".
            int sep = lines[line].IndexOf("=");
            if (sep < 0) return "";
            return lines[line].Substring(sep + 1).Split(this.CommentCharacters.ToCharArray())[0].Trim();
        } // end of getValue
        #endregion 
        #region setValue
        /// <summary>
        ///     Setzt einen Eintrag im INI-File auf einen bestimmten Wert. Das Caption wird (falls nicht vorhanden) 
        ///     automatisch erzeugt. Falls der angegebene Eintrag im angegebenen Caption-Bereich existiert, wird er 
        ///     mit dem neuen Wert überschrieben. Ansonsten wird er im Caption-Bereich eingefügt.
        /// </summary>
        /// <param name="Caption">Caption, in dem der Wert gesetzt wird, z.B. [config]</param>
        /// <param name="Entry">Entry, der gesetzt wird, z.B. CurBaudrate</param>
        /// <param name="Value">Wert, auf den der Entry gesetzt wird.</param>
        /// <param name="CaseSensitive">Groß-Kleinschreibung beachten?</param>
        /// <returns>true</returns>
        public bool setValue(string Caption, string Entry, string Value, bool CaseSensitive)
        {
            int freeEntryLine = -1;
            // A caption that is missing is created in lower case at the end of the file, with the
            // entry directly under it.
            Caption = Caption.ToLower();
            if (!CaseSensitive)
                Entry = Entry.ToLower();
            // search caption
            int lStartCaption = SearchCaptionLine(Caption, false);
            if (lStartCaption < 0)
            {
                lines.Add("[" + Caption + "]");
                lines.Add(Entry + "=" + Value);
                return true;
            }

            // search entry line
            int lEntryLine = SearchEntryLine(Caption, Entry, CaseSensitive);

            // search next Caption
            for (int l = lStartCaption + 1; l < lines.Count; l++)
            {
                string curLine = lines[l].Trim();
                if (!CaseSensitive)
                    curLine = curLine.ToLower();
                if (curLine == "")
                    continue;

                // The next caption ends the section. The new entry goes directly in front of that
                // caption, after any blank lines, and any commented lines that were remembered are
                // ignored.
                if (curLine.StartsWith("[")) // new Caption -> add
                {
                    lines.Insert(l, Entry + "=" + Value);
                    return true;
                }
                // This runs only when the entry does not exist. A commented line for the same
                // entry with exactly the same value is uncommented instead of a new line being
                // added.
                if (lEntryLine < 0) // else: if full entry exists we do not care about commented lines
                {
                    // search for commented enties and remember first position
                    if (Regex.IsMatch(curLine, @"^[ \t]*[" + this.CommentCharacters + "]")) // commented line
                    {
                        // Exactly one leading comment character is removed, and the line keeps its case.
                        string subLine = lines[l].Trim().Substring(1).Trim();
                        if (IsEntry(subLine, Entry, CaseSensitive))
                        {
                            int EntValue = subLine.IndexOf("=");
                            if ((EntValue > 0) && (Value == subLine.Substring(EntValue + 1).Trim()))
                            {
                                // value exists -> uncomment it
                                lines[l] = subLine;
                                return true;
                            }
                            // don't change but always remember first position
                            freeEntryLine = l;
                        }
                        continue;
                    } // end if commented
                } // end if entry
                    
                if (IsEntry(curLine, Entry, CaseSensitive)) // existing entry
                {
                    // The whole line is replaced, including any trailing comment. The name is
                    // written as passed, which is lowered when CaseSensitive is false.
                    lines[l] = Entry + "=" + Value; // overwrite
                    return true;
                }
            }

            // end of file is reached
            if (freeEntryLine > 0)
            {
                lines.Insert(freeEntryLine + 1, Entry + "=" + Value);
            } else // no commented entries found, insert behind caption
            {
                // The entry goes directly under the caption line.
                lines.Insert(lStartCaption + 1, Entry + "=" + Value);
            }
            return true;
        } // end of setValue
        #endregion
        #region getCaption
        /// <summary>
        ///     Liest alle Entries in einem Caption aus dem File.
        /// </summary>
        /// <param name="Caption">Caption, z.B. [config]</param>
        /// <returns>SortedList mit den Entries im Caption (Enty => Value)</returns>
        public SortedList<string, string> getCaption(string Caption)
        {
            // Caption is compared with the lowered caption of the line, so it must be passed in lower
            // case. Of two lines with the same key the first counts, as in getValue. Keys come back
            // sorted, not in file order.
            SortedList<string, string> ret = new SortedList<string, string>();
            bool captionFound = false;
            for (int pos = 0; pos < lines.Count; pos++)
            {
                string line = lines[pos].Trim();
                if (line == "")  // Leerzeile
                {
                    continue;
                }
                if (!captionFound)
                {
                    if (CaptionOf(line)?.ToLower() == Caption)
                        captionFound = true;
                    continue;
                }
                if (line.StartsWith("[")) // nächstes Caption gefunden -> Ende
                {
                    break;
                }
                if (!Regex.IsMatch(line, @"^[ \t]*[" + this.CommentCharacters + "]")) // wenn nicht kommentiert
                {
                    int sep = line.IndexOf("=");
                    if (sep < 0)
                    {
                        // A line without '=' uses the whole line as the key.
                        if (!ret.ContainsKey(line))
                            ret.Add(line, ""); // kein Wert => ""
                    }
                    else
                    {
                        if (!ret.ContainsKey(line.Substring(0, sep).Trim()))
                            ret.Add(line.Substring(0, sep).Trim(), line.Substring(sep + 1).Split(this.CommentCharacters.ToCharArray())[0].Trim());
                    }
                }
            } // of for
            return ret;
        } // end of getCaption
        #endregion
        #region getAllCaption
        /// <summary>
        ///     Liest alle Caption im INI-File aus.
        /// </summary>
        /// <returns>Liste mit den Caption im  INI-File</returns>
        public List<string> getAllCaptions()
        {
            List<string> ret = new List<string>();
            
            for (int pos = 0; pos < lines.Count; pos++)
            {
                // regCaption also accepts captions followed by a comment. Duplicates are kept, in
                // file order.
                Match m = regCaption.Match(lines[pos]);
                if (m.Success)
                {
                    ret.Add(m.Groups["caption"].Value.Trim());
                }
            } // of for
            return ret;
        } // end of getAllCaptions
        #endregion
        #region exportToXml
        /// <summary>
        ///     Exportiert den Inhalt des INI-Files in ein XML-Dokument.
        /// </summary>
        /// <returns>Erzeugtes XMLDocument.</returns>
        public XmlDocument exportToXml()
        {
            XmlDocument mydoc = new XmlDocument();
            // The root element is named after the file name without its extension. CreateElement
            // throws if that name, or a caption or entry name, is not a valid XML name.
            XmlElement rootNode = mydoc.CreateElement(Path.GetFileNameWithoutExtension(this.fileName));
            mydoc.AppendChild(rootNode);

            XmlElement Caption = null;
            for (int pos = 0; pos < lines.Count; pos++)
            {
                Match mEntry = regEntry.Match(lines[pos]);
                // Captions are tested first, so a caption line is never read as an entry.
                Match mCaption = regCaption.Match(lines[pos]);
                if (mCaption.Success)
                {
                    Caption = mydoc.CreateElement(mCaption.Groups["caption"].Value.Trim());
                    rootNode.AppendChild(Caption);
                }
                else if (mEntry.Success)
                {
                    XmlElement element = mydoc.CreateElement(mEntry.Groups["entry"].Value.Trim());
                    // The value is stored as text, so '<' and '&' are escaped.
                    element.InnerText = mEntry.Groups["value"].Value.Trim();
                    // Entries that come before the first caption are attached to the root element.
                    if (Caption == null)
                        rootNode.AppendChild(element);
                    else
                        Caption.AppendChild(element);
                }
            } // end of for
            return mydoc;
        } // end of exportToXml
        #endregion
    } // end of CIni
}
