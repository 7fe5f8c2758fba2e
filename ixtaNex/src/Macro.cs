/*
 * Expands marker-delimited tokens in text, by default ${name}, either from a table with
 * case-insensitive names or through a callback. It also collapses whitespace and loads macro
 * tables from XML. Both expanders scan left to right, splice in the replacement and resume
 * searching after it. As a result, text inserted by a replacement is never expanded again.
 */
using System;
using System.Text;
using System.Collections;
using System.Xml;

namespace ixtaNex
{
    public static class Macro
    {
		// Macro replaces text of the format ${keyName} as defined by a hash table
        public static string replaceText(string text, Hashtable macros)
        {
            // Uses the default "${" and "}" markers.
            return replaceText("${", "}", text, macros);
        }

        public static string replaceText(string macBegin, string macEnd, string text, Hashtable macros)
        {
            if(text == null)
                throw new ArgumentException("Macro: Argument 'text' is null");

            if(macros == null)
                throw new ArgumentException("Macro: Argument 'macros' is null");

            string result = text;
            string preText, postText, macro;
            
            // Lowercased copy of the keys makes lookup case-insensitive. If two keys differ only
            // by case, which value survives depends on enumeration order.
            Hashtable lookup = new Hashtable();
            foreach(string key in macros.Keys)
            {
                lookup[key.ToLower()] = macros[key];
            }
                            
            int i = -1, j = result.IndexOf(macBegin);
			
            if(j >= 0)
                i = result.IndexOf(macEnd, j+macBegin.Length);

            while(j >=0 && i >= 0)
            {
                preText = result.Substring(0, j);
                macro = result.Substring(j+macBegin.Length, i-j-macBegin.Length);
                postText = result.Substring(i+macEnd.Length);

                if(!string.IsNullOrEmpty(macro))
                {
	                macro = macro.Trim();
    	            if(!string.IsNullOrEmpty(macro))
	                    macro = macro.ToLower();
                }

                // Example: "Host ${ HostName } up" with key "hostname" mapped to "esx1" gives
                // "Host esx1 up", because the name is trimmed and lowercased first.
                if(lookup.ContainsKey(macro))
                {
                    macro = (string)lookup[macro];
                }
                else
                {
                    // An unknown name keeps its token in the output; with the one-character "}"
                    // end marker, that is the whole "${...}" text.
                    macro = !string.IsNullOrEmpty(result)? result.Substring(j, (i-j) +1):string.Empty;
                }

                result = preText + macro + postText;

                // The next begin marker is searched for in postText only, then shifted by the
                // spliced prefix length to become an index into result.
                j = !string.IsNullOrEmpty(postText)? postText.IndexOf(macBegin): -1;
                if (j >= 0 && null != preText && null != macro && null != result)
                {
                    j += preText.Length + macro.Length;
                    i = result.IndexOf(macEnd, j+macBegin.Length);
                }
            }

            return result;
        }

		public static string replaceTextByCallback(string text, MacroCallback cb, object cookie)
		{
			return replaceTextByCallback("${", "}", text, cb, cookie);
		}
		
		public static string replaceTextByCallback(string macBegin, string macEnd, string text, MacroCallback cb, object cookie)
        {
            if(text == null)
                throw new ArgumentException("replaceTextByCallback: Argument 'text' is null");

            if(cb == null)
                throw new ArgumentException("replaceTextByCallback: Argument 'cb' is null");

            string result = text;
            string preText, postText, macro;

            int i = -1, j = result.IndexOf(macBegin);
            if(j >= 0)
                i = result.IndexOf(macEnd, j+macBegin.Length);

            while(j >=0 && i >= 0)
            {
                preText = result.Substring(0, j);
                macro = result.Substring(j+macBegin.Length, i-j-macBegin.Length).Trim();
                postText = result.Substring(i+macEnd.Length);
                
                // Unlike replaceText, the name is trimmed but not lowercased. Every token, known
                // or not, becomes whatever the callback returns for it with the given cookie.
                macro = cb.replaceMacro(macro, cookie);

                result = preText + macro + postText;

                j = postText.IndexOf(macBegin);
                if (j >= 0)
                {
                    j += preText.Length + macro.Length;
                    i = result.IndexOf(macEnd, j+macBegin.Length);
                }
            }

            return result;
        }

        /// <summary>
        /// Turns CR, LF and tab into spaces and keeps one space from any run. Example: "a \t\nb"
        /// becomes "a b", since each space is appended only when the next char is not also a space.
        /// </summary>
        public static string normalizeSpace(string originalText)
        {
            StringBuilder sb = new StringBuilder();

            // Deal with nulls or empty strings
            if(originalText == null || originalText.Length == 0)
                return originalText;

            // Cleanup tabs, newline, and control chars
            char lastChar = originalText[0];
            for(int i=1; i<originalText.Length; i++)
            {
                char c = originalText[i];
                
                // Control, newline, cr, and tab become spaces
                if(c=='\r' || c=='\n' || c=='\t')    // Control, newline, and tab
                    c = ' ';
                                    
                // Append last char if not double space
                if(lastChar != ' ' || c != ' ')     // Two spaces in a row? trim
                    sb.Append(lastChar);
                
                lastChar = c;
            }
            sb.Append(lastChar);
                        
            return sb.ToString();
        }

		/// <summary>
		/// Reads &lt;macro&gt; elements until &lt;/macros&gt;. Key and value are the element's
		/// first and second attributes by position, not by name. Reaching the end before
		/// &lt;/macros&gt; throws. Any error is rethrown with the reader's line number, or 0 if the
		/// reader was never created, and the reader is closed in every case.
		/// </summary>
		public static Hashtable loadTable(string filename)
		{
			XmlTextReader r = null;
			try
			{
				r = new XmlTextReader(filename);
				// Disables resolution of external references such as DTDs.
				r.XmlResolver = null;
				
				Hashtable ht = new Hashtable();
				
				while(r.Read())
				{
					if(r.NodeType == XmlNodeType.EndElement)
					{
						if(r.Name == "macros")
							return ht;
					}
					else if(r.NodeType == XmlNodeType.Element && r.Name == "macro")
					{
						r.MoveToFirstAttribute();
						string key = r.Value;
						r.MoveToNextAttribute();
						string value = r.Value;
					
						ht[key] = value;
					}
				}

				throw new Exception("Unexpected EOF");
			}
			catch(Exception ex)
			{
				int line = (r==null)? 0:r.LineNumber;
				throw new Exception("Macro: At line #" + line + " " + ex.Message);
			}
			finally
			{
				if(r != null)
					r.Close();
			}
		}
    }
}
