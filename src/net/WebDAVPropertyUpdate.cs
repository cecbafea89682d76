/*
 * Builds the XML body of a WebDAV PROPPATCH request: callers record properties with setProperty (V
 * namespace) or setDAVProperty (DAV: namespace), and ToString serializes them all into one
 * propertyupdate/set/prop element. Setting the same name twice keeps only the last value.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace com.gallavik.csbox.net
{
	// PROPPATCH body作成
	class WebDAVPropertyUpdate
	{
		static readonly string NSURI_DC  = "http://xmlns.docvault.example/digitalcabinet/tinydotnote/1.0/";
		static readonly string NSURI_DAV = "DAV:";

		private Dictionary<string,string> v_sets;
		private Dictionary<string,string> d_sets;

		public WebDAVPropertyUpdate () {
			v_sets = new Dictionary<string,string> ();
			d_sets = new Dictionary<string,string> ();
		}

		public void setProperty (string name, string value) {
			v_sets [name] = value;
		}

		public void setDAVProperty (string name, string value) {
			d_sets [name] = value;
		}

		public override string ToString () {
			using (Stream body = new MemoryStream ()) {
				using (XmlWriter writer = XmlWriter.Create(body)) {
					writer.WriteStartElement ("D", "propertyupdate", NSURI_DAV);
					writer.WriteAttributeString ("xmlns", "D", null, NSURI_DAV);
					writer.WriteAttributeString ("xmlns", "V", null, NSURI_DC);

					writer.WriteStartElement ("D", "set", NSURI_DAV);

					writer.WriteStartElement ("D", "prop", NSURI_DAV);

					// DAV: properties are written before V properties; each key becomes the
					// element's local name and its value the text, e.g.
					// setDAVProperty("displayname", "x") gives <D:displayname>x</D:displayname>.
					foreach (KeyValuePair<string, string> pair in d_sets) {
						writer.WriteStartElement ("D", pair.Key, NSURI_DAV);
						writer.WriteString (pair.Value);
						writer.WriteEndElement ();
					}

					foreach (KeyValuePair<string, string> pair in v_sets) {
						writer.WriteStartElement ("V", pair.Key, NSURI_DC);
						writer.WriteString (pair.Value);
						writer.WriteEndElement ();
					}

					// Closes prop, then set, then propertyupdate, in the reverse of the order they
					// were opened.
					writer.WriteEndElement ();

					writer.WriteEndElement ();

					writer.WriteEndElement ();

					writer.Flush ();
				}
				// Rewinds the stream, which the writer left at its end, so the reader returns the
				// whole document.
				body.Position = 0;
				return new StreamReader (body).ReadToEnd ();
			}
		}

	}

}
