/*
 * Turns a Document tree into a compact text form: a header of #def aliases, two blank lines, then
 * an indented body of element lines and brace blocks. Code first walks the tree to count prefixes
 * and element and attribute occurrences, and to find the attributes shared by every occurrence of
 * an element. It then picks the most used prefix as the default and assigns IDs to attributes,
 * then to elements. Last it writes the body, which registers element aliases as it goes. All
 * tables are instance fields that are cleared at the start of each call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace beltevik.core
{
	public class Writer
	{

		/// <summary>
		/// Attribute IDs are assigned before element IDs because fillIDs checks each new element ID
		/// against defAtt and renames it on a clash.
		/// </summary>
		public string Code(Document d)
		{
			prefixes.Clear();
			attributes.Clear();
			elements.Clear();

			AnalizeElement(d.Root);

			prefijoPredet = "";
			determinarPrefijoPredet();
			defAtt.Clear(); 
			defEle.Clear(); 
			defsA.Clear(); 
			defsE.Clear();
			perform = false;

			foreach (attributeStat att in attributes.Values)
				att.ID = fillIDs(att.name, defAtt);
			foreach(elementStat ele in elements.Values)
				ele.ID=fillIDs(ele.name,defEle,defAtt);


			// The body has to be written before the header, since codeElement fills defsE the
			// first time it meets each aliased element.
			string body = codeElement(0, d.Root);
			StringBuilder sb = new StringBuilder();
			foreach(KeyValuePair<string,string> kv in defAtt)
			{
				// An attribute whose ID equals its name needs no alias, e.g. id stays id, while
				// my-id becomes my_id and gets a #def.
				if (kv.Key!=kv.Value)
					sb.AppendLine("#def "+kv.Key+" \""+kv.Value+"\"");
			}
			foreach(KeyValuePair<string,string> kv in defsE)
				sb.AppendLine("#def "+kv.Key+" "+kv.Value);
			sb.AppendLine("");
			sb.AppendLine("");
			sb.Append(body);
			return sb.ToString();
		}

		/// <summary>
		/// Produces i + 1 tabs, so indent 0 already gives one tab and indent 2 gives three.
		/// </summary>
		private string indentStr(int i)
		{
			StringBuilder sb = new StringBuilder();
			for (int j = 0; j <= i; j++)
				sb.Append("\t");
			return sb.ToString();
		}

		private string encodeC(string s)
		{
			return encodeCStr(s);
		}

		/// <summary>
		/// Escapes control characters, backslash and both quote kinds as C-style sequences so the
		/// value fits inside double quotes; every other character is copied as is.
		/// </summary>
		internal static string encodeCStr(string s)
		{
			string ret = "";
			foreach (char c in s)
			{
				switch (c)
				{
					case '\n': ret += @"\n"; break;
					case '\t': ret += @"\t"; break;
					case '\v': ret += @"\v"; break;
					case '\b': ret += @"\b"; break;
					case '\r': ret += @"\r"; break;
					case '\f': ret += @"\f"; break;
					case '\a': ret += @"\a"; break;
					case '\\': ret += @"\\"; break;
					case '\'': ret += @"\'"; break;
					case '\"': ret += @"\"""; break;
					default: ret += c; break;
				}
			}
			return ret;
		}

		/// <summary>
		/// Writes this element and its subtree. Shared attributes go positionally, in the set's
		/// enumeration order, which matches the parameter order written into the alias. The
		/// remaining attributes follow a semicolon as ID = "value" pairs.
		/// </summary>
		private string codeElement(int indent, Element n)
		{
			StringBuilder sb = new StringBuilder();
			string args = "";
			bool esNodoSimple = false;

			// The parser carries the ## state through blocks in document order, starting off, so a
			// ## line goes wherever this element's state differs from the element written before.
			if (n.Perform != perform)
			{
				sb.AppendLine(indentStr(indent) + "##");
				perform = n.Perform;
			}

			// An element is written bare only when its ID maps to its own name in defEle, no
			// attributes are shared by every occurrence and this occurrence has none; otherwise it
			// gets a #def alias.
			if (elements[n.Name].ID == defEle[elements[n.Name].ID] &&
					!elements[n.Name].HasArgs && n.Attributes.Count == 0)
			{
				sb.AppendLine(indentStr(indent) + elements[n.Name].ID);
				esNodoSimple = true;
			} else
			{
				if (!defsE.ContainsKey(elements[n.Name].ID))
				{
					string sarg = "";
					if (elements[n.Name].HasArgs)
					{
						foreach (string attName in elements[n.Name].attributes)
						{
							if (sarg == "")
								sarg = attributes[n.Name + ">" + attName].ID;
							else
								sarg += ", " + attributes[n.Name + ">" + attName].ID;
						}
						sarg = "(" + sarg + ")";
					}
					// The alias text is the optional list of shared attribute IDs followed by the
					// quoted element name, e.g. (href, title) "a".
					defsE.Add(elements[n.Name].ID, sarg + " \""+n.Name+"\"");
				}

				if (elements[n.Name].HasArgs)
				{
					foreach (string attrName in elements[n.Name].attributes)
					{
						if (args == "")
							args = "\"" + encodeC(n.Attributes[attrName]) + "\"";
						else
							args += ", \"" + encodeC(n.Attributes[attrName]) + "\"";
					}
				}

				string atts = "";
				foreach (var kv in n.Attributes)
				{ 
					if (elements[n.Name].HasArgs)
					{
						if (!elements[n.Name].attributes.Contains(kv.Key))
							atts += attributes[n.Name + ">" + kv.Key].ID + " = \"" + encodeC(kv.Value) + "\" ";
					}else
						atts += attributes[n.Name + ">" + kv.Key].ID + " = \"" + encodeC(kv.Value) + "\" ";
				}

				if (args != "" & atts != "")
					args += " ; " + atts;
				else
					args += atts;

				args = args.Trim();
			}

			if (!string.IsNullOrWhiteSpace(args))
				sb.AppendLine(indentStr(indent) + elements[n.Name].ID + "(" + args + ")");
			else
			{
				if (!esNodoSimple)
					sb.AppendLine(indentStr(indent) + elements[n.Name].ID);
			}

			if (n.Childs.Count > 0)
			{
				sb.AppendLine(indentStr(indent) + "{");
				foreach (IChild c in n.Childs)
				{
					if (c is Element)
						sb.Append(codeElement(indent + 1, (Element)c));
					else if (c is TextChild)
					{
						// Text and CData children stay at the parent's indent, not one level
						// deeper; CData is marked $ when NoBlock is set and ! otherwise.
						sb.AppendLine(indentStr(indent) + "\"" + encodeC(((TextChild)c).Text) + "\"");
					} else if (c is CDataChild)
					{
						sb.AppendLine(indentStr(indent) + (((CDataChild)c).NoBlock ? "$" : "!") + "\"" + encodeC(((CDataChild)c).Data) + "\"");
					}
				}
				sb.AppendLine(indentStr(indent) + "}");
			}

			// Only an element with no attributes and no children gets {}; one with attributes but
			// no children gets no braces.
			if (n.Attributes.Count == 0 && n.Childs.Count == 0)
				sb.AppendLine(indentStr(indent) + "{}");
			return sb.ToString();
		}

		/// <summary>
		/// ## state of the element written last; Code resets it to off.
		/// </summary>
		private bool perform = false;
		private Dictionary<string, string> defsA = new Dictionary<string, string>();
		private Dictionary<string, string> defsE = new Dictionary<string, string>();
		/// <summary>
		/// Attribute ID to attribute name, shared by all elements that use that name.
		/// </summary>
		private Dictionary<string, string> defAtt = new Dictionary<string, string>();
		private Dictionary<string, string> defEle = new Dictionary<string, string>();

		/// <summary>
		/// Builds the ID and records it in dic. The default prefix is dropped, any other prefix is
		/// joined with a dot, and hyphens become underscores. With default x, x:my-item gives
		/// my_item and y:a-b gives y.a_b. A name already recorded under that ID gets the same ID
		/// back.
		/// </summary>
		private string fillIDs(string name, Dictionary<string, string> dic,
				Dictionary<string,string> dic2 = null)
		{
			string prefix = "";
			string idName = "";
			string ret;

			// Only the segment after the first > is kept, so elem>attr reduces to attr.
			if (name.IndexOf('>') >= 0)
				name = name.Split('>')[1];

			if (name.IndexOf(':') > 0)
			{
				prefix = name.Split(':')[0];
				idName = name.Split(':')[1];
			} else
				idName = name;

			if (prefix == prefijoPredet & prefix != "")
			{
				ret = idName.Replace("-", "_");
			} else
			{
				if(prefix != "")
				{
					ret = prefix.Replace("-", "_") + "." + idName.Replace("-", "_");
				}else
				{
					ret = idName.Replace("-", "_");
				}
			}

			if (dic.ContainsKey(ret))
			{
				//-- Si es el mismo que el del diccionario, perfecto, no hacemos nada.

				if (dic[ret] != name)
				{
					//-- colisión. Hay que definir un alias nuevo

					int index = 0;
					// A different name owns this ID, so numbers are appended until one is free:
					// with a_b taken by a-b, the new ID is a_b1.
					string newID = ret;
					while (dic.ContainsKey(newID))
					{
						index++;
						newID = ret + index.ToString();
					}
					ret = newID;
					dic.Add(ret, name);
				}
			} else
			{
				//-- hay que comprobar si hay colision por parte contraria

				if(dic2 != null)
				{
					if (dic2.ContainsKey(ret))
					{
						// On a clash with an attribute ID the prefix is kept even when it is the
						// default, then numbers are appended. So element id beside attribute id
						// becomes id1, and x:id becomes x.id.
						int index = 0;
						string s = "";
						if (prefix != "")
						{
							ret = prefix.Replace("-", "_") + "." + idName.Replace("-", "_");
						} else
						{
							ret = idName.Replace("-", "_");
						}
						s = ret;

						while(dic2.ContainsKey(s))
						{
							index++;
							s = ret + index.ToString();
						}
						ret = s;
					}
				}

				dic.Add(ret, name);
			}

			return ret;
		}

		string prefijoPredet = "";
		private Dictionary<string, prefixStat> prefixes = new Dictionary<string, prefixStat>();
		private Dictionary<string, attributeStat> attributes = new Dictionary<string, attributeStat>();
		private Dictionary<string, elementStat> elements = new Dictionary<string, elementStat>();


		/// <summary>
		/// Picks the prefix with the highest Total; on a tie the one enumerated first wins, and
		/// with no prefixes the default is empty.
		/// </summary>
		private void determinarPrefijoPredet()
		{
			prefixStat ms = null;
			foreach (prefixStat ps in prefixes.Values)
			{
				if (ms == null)
					ms = ps;
				else
				{
					if (ps.Total > ms.Total)
						ms = ps;
				}
			}
			if (ms == null)
				prefijoPredet =  "";
			else
				prefijoPredet = ms.prefix;
		}


		/// <summary>
		/// Depth-first walk that counts each occurrence of an element and its prefix, records its
		/// attributes and narrows its shared set; only Element children are visited.
		/// </summary>
		private void AnalizeElement(Element element)
		{
			prefixStat pr = null;
			elementStat ele = null;

			if (element.Name.IndexOf(':') > 0)
			{
				if (prefixes.ContainsKey(element.Name.Split(':')[0]))
					pr = prefixes[element.Name.Split(':')[0]];
				else
				{
					pr = new prefixStat();
					pr.prefix = element.Name.Split(':')[0];
					prefixes.Add(pr.prefix, pr);
				}
				pr.elements++;
			}

			if (elements.ContainsKey(element.Name))
			{
				ele = elements[element.Name];
			} else
			{
				ele = new elementStat();
				if (element.Name.IndexOf(':') > 0)
				{
					ele.prefix = element.Name.Split(':')[0];
					ele.name = element.Name;
				} else
				{
					ele.prefix = "";
					ele.name = element.Name;
				}

				elements.Add(element.Name, ele);
			}
			ele.count++;

			foreach (KeyValuePair<string, string> kv in element.Attributes)
			{
				AnalizeAttribute(ele, kv.Key);
			}
			setAtts(ele, element);

			foreach (IChild ic in element.Childs)
				if (ic is Element)
				{
					AnalizeElement((Element)ic);
				}
		}

		/// <summary>
		/// Stats are keyed as element name, &gt;, attribute name, so one attribute name on two
		/// elements is counted separately.
		/// </summary>
		private void AnalizeAttribute(elementStat e, string name)
		{
			attributeStat attr = null;
			prefixStat pr = null;

			string idAttr = e.name+">"+name;


			if (attributes.ContainsKey(idAttr))
			{
				attr = attributes[idAttr];
				if (!string.IsNullOrWhiteSpace(attr.prefix))
				{
					pr = prefixes[attr.prefix];
					pr.attributes++;
				}
			} else
			{
				attr = new attributeStat();
				attr.element = e;
				attr.name = name;
				if (name.IndexOf(':') > 0)
				{
					if (prefixes.ContainsKey(name.Split(':')[0]))
					{
						pr = prefixes[name.Split(':')[0]];
						attr.prefix = pr.prefix;
					}
					else
					{
						pr = new prefixStat();
						pr.prefix = name.Split(':')[0];
						attr.prefix = pr.prefix;
						prefixes.Add(pr.prefix, pr);
					}
					pr.attributes++;
				}

				attributes.Add(idAttr, attr);
			}
			attr.count++;
		}

	  /// <summary>
	  /// The first occurrence seeds the shared set with up to five attribute names; each later
	  /// occurrence removes the names it lacks. A first occurrence with no attributes leaves the
	  /// set empty for good.
	  /// </summary>
	  private void setAtts(elementStat e, Element n)
		{
			if (e.attributes == null)
			{
				e.attributes = new HashSet<string>();
				int maxval = 5; //-- maximo de atts no tenidos en cuenta
				int index = 1;
				foreach(string s in n.Attributes.Keys)
				{
					if (index > maxval)
						break;
					else
						e.attributes.Add(s);
					index++;
				}
			}else
			{
				// Removals are collected first because a HashSet cannot be changed while it is
				// being enumerated.
				HashSet<string> del = new HashSet<string>();
				foreach(string s in e.attributes)
				{
					if (!n.Attributes.ContainsKey(s))
						del.Add(s);
				}

				foreach (string s in del)
					e.attributes.Remove(s);
			}
		}

	}

	internal class prefixStat
	{
		public string prefix { get; set; }
		public int elements { get; set; }
		public int attributes { get; set; }
		public int Total { get { return elements + attributes; } }
	}

	internal class attributeStat
	{
		public string prefix { get; set; }
		public string name { get; set; }
		public int count { get; set; }
		public elementStat element { get; set; }
		public string ID { get; set; }
	}

	internal class elementStat
	{
		/// <summary>
		/// True only for a non-empty shared set, which makes the element take positional arguments.
		/// </summary>
		public bool HasArgs
		{
			get
			{
				if (attributes == null)
					return false;
				else if (attributes.Count > 0)
					return true;
				else
					return false;
			}
		}
		public string prefix { get; set; }
		public string name { get; set; }
		public int count { get; set; }
		public HashSet<string> attributes { get; set; }

		public string ID { get; set; }
	}


}
