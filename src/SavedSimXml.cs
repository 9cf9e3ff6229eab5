/*
 * Does the same reading and rewriting for the XML form of a saved flight. The constructor loads
 * the file into the XmlDocument fltdoc. It reads the model name and SimVars.0 values from Section
 * elements under /SimBase.Document/Flight.Sections. The reset and SetNew methods change that
 * document in memory and save it over fileName in UTF-8. Because every method works on the same
 * fltdoc, successive writes build on each other. Sections and properties are matched by exact,
 * case-sensitive Name attributes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace WhereAreMyAircraft
{
	public class SavedSimXml
	{
		public string modelName;
		public double latitude;
		public double longitude;
		public double altitude;
		public double pitch;
		public double bank;
		public double heading;
		public double zVelocity;
		public bool onGround;

		/// <summary>
		/// The loaded document shared by all methods; it stays null if every load attempt fails.
		/// </summary>
		private XmlDocument fltdoc;
		private string fileName;

		public SavedSimXml(string filename) {
			fileName = filename;

			int count = 0;
			// Tries the load up to five times with a 250 ms pause after each failure, about 1.25 s
			// in all, since the simulator may still be writing the file.
			while(count<5) {
				count++;
				try {
					// FileShare.ReadWrite allows opening while another process still has the file
					// open for writing.
					using(FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
						using(StreamReader sr = new StreamReader(fs, System.Text.Encoding.UTF8, true)) {
							fltdoc = new XmlDocument();
							// With no resolver, external DTDs and entities referenced by the file
							// are not fetched.
							fltdoc.XmlResolver = null;
							fltdoc.Load(sr);
						}
					}
					break;
				}
				catch {
					// After five failures fltdoc stays null, and the section scan below throws a
					// NullReferenceException.
					fltdoc = null;
					Thread.Sleep(250);
				}
			}

			foreach(XmlElement section in fltdoc.SelectNodes("/SimBase.Document/Flight.Sections/Section")) {

				if(section.GetAttribute("Name").Equals("Sim.0")) {
					foreach(XmlElement prop in section.SelectNodes("Property")) {
						// If a section holds several Sim properties, the last one wins.
						if(prop.GetAttribute("Name").Equals("Sim"))
							modelName = prop.GetAttribute("Value");
					}
				}

				if(section.GetAttribute("Name").Equals("SimVars.0")) {
					foreach(XmlElement prop in section.SelectNodes("Property")) {
						if(prop.GetAttribute("Name").Equals("Latitude"))
							latitude = ParseLatitude(prop.GetAttribute("Value").Trim());
						if(prop.GetAttribute("Name").Equals("Longitude"))
							longitude = ParseLongitude(prop.GetAttribute("Value").Trim());
						if(prop.GetAttribute("Name").Equals("Altitude"))
							altitude = Double.Parse(prop.GetAttribute("Value").Trim(), Definitions.Instance.numberFormat);
						if(prop.GetAttribute("Name").Equals("Pitch"))
							pitch = GeoCalc.DegreesToRadians(Double.Parse(prop.GetAttribute("Value").Trim(), Definitions.Instance.numberFormat));
						if(prop.GetAttribute("Name").Equals("Bank"))
							bank = GeoCalc.DegreesToRadians(Double.Parse(prop.GetAttribute("Value").Trim(), Definitions.Instance.numberFormat));
						if(prop.GetAttribute("Name").Equals("Heading"))
							heading = GeoCalc.DegreesToRadians(Double.Parse(prop.GetAttribute("Value").Trim(), Definitions.Instance.numberFormat));
						if(prop.GetAttribute("Name").Equals("ZVelBodyAxis"))
							zVelocity = Double.Parse(prop.GetAttribute("Value").Trim(), Definitions.Instance.numberFormat);
						if(prop.GetAttribute("Name").Equals("SimOnGround"))
							onGround = Boolean.Parse(prop.GetAttribute("Value").Trim());
					}
				}
			}
		}

		/// <summary>
		/// Turns entity text left in the value back into the degree sign, apostrophe and quote,
		/// then parses as the text form does: "S33° 52' 12.00\"" gives -(33 + 52/60 + 12/3600) =
		/// -33.87.
		/// </summary>
		public double ParseLatitude(string latStr) {
			double ret = 0;
			string str = latStr.Replace("&#xB0;", "°").Replace("&apos;", "'").Replace("&quot;", "\"");

			string[] parts = str.Split(' ');
			ret = Double.Parse(parts[0].Substring(1, parts[0].Length - 2));
			ret += Double.Parse(parts[1].Substring(0, parts[1].Length - 1),Definitions.Instance.numberFormat) / 60.0;
			ret += Double.Parse(parts[2].Substring(0, parts[2].Length - 1),Definitions.Instance.numberFormat) / 60.0 / 60.0;

			if(parts[0].ToLower().StartsWith("s")) {
				ret *= -1;
			}

			return ret;
		}

		/// <summary>
		/// Same as latitude, with W for negative: "E151° 12' 36.00\"" gives 151.21.
		/// </summary>
		public double ParseLongitude(string lonStr) {
			double ret = 0;
			string str = lonStr.Replace("&#xB0;", "°").Replace("&apos;", "'").Replace("&quot;", "\"");

			string[] parts = str.Split(' ');
			ret = Double.Parse(parts[0].Substring(1, parts[0].Length - 2));
			ret += Double.Parse(parts[1].Substring(0, parts[1].Length - 1),Definitions.Instance.numberFormat) / 60.0;
			ret += Double.Parse(parts[2].Substring(0, parts[2].Length - 1),Definitions.Instance.numberFormat) / 60.0 / 60.0;

			if(parts[0].ToLower().StartsWith("w")) {
				ret *= -1;
			}

			return ret;
		}

		/// <summary>
		/// Unlike the text form, only ATC_ and GPS_Engine sections are touched; FreeFlight and
		/// Weather stay as they are. Matching sections are gathered first and changed in a second
		/// pass.
		/// </summary>
		public void ResetATC() {

			List<XmlNode> atcNodeList = new List<XmlNode>();
			foreach(XmlElement section in fltdoc.SelectNodes("/SimBase.Document/Flight.Sections/Section")) {
				if(section.GetAttribute("Name").StartsWith("ATC_") || section.GetAttribute("Name").StartsWith("GPS_Engine")) {
					atcNodeList.Add(section);
				}
			}

			foreach(XmlElement node in atcNodeList) {

				if(node.GetAttribute("Name").Equals("ATC_AgentManager")) {
					// RemoveAll also drops the attributes, so the section's Name has to be set
					// again.
					node.RemoveAll();
					node.SetAttribute("Name", "ATC_AgentManager");
					XmlNode prop = fltdoc.CreateNode(XmlNodeType.Element, "Property", "");
					((XmlElement)prop).SetAttribute("Name","NumberofAgents");
					((XmlElement)prop).SetAttribute("Value", "0");
					node.AppendChild(prop);
				} else if(node.GetAttribute("Name").Equals("ATC_AircraftManager")) {
					node.RemoveAll();
					node.SetAttribute("Name", "ATC_AircraftManager");
					XmlNode prop = fltdoc.CreateNode(XmlNodeType.Element, "Property", "");
					((XmlElement)prop).SetAttribute("Name", "NumberofAircraft");
					((XmlElement)prop).SetAttribute("Value", "0");
					node.AppendChild(prop);
				} else if(node.GetAttribute("Name").Equals("ATC_MessageSystem")) {
					node.RemoveAll();
					node.SetAttribute("Name", "ATC_MessageSystem");
					XmlNode prop = fltdoc.CreateNode(XmlNodeType.Element, "Property", "");
					((XmlElement)prop).SetAttribute("Name", "FrequencyNodes");
					((XmlElement)prop).SetAttribute("Value", "0");
					node.AppendChild(prop);
				} else {
					// Any other ATC_ or GPS_Engine section is removed from the document.
					node.ParentNode.RemoveChild(node);
				}
			}

			using StreamWriter sw = new StreamWriter(fileName, false, System.Text.Encoding.UTF8);
			fltdoc.Save(sw);
			sw.Close();
		}

		/// <summary>
		/// Replaces only the first Sim property of Sim.0 with a new element, which ends up last in
		/// the section.
		/// </summary>
		public void SetNewModel(string title) {

			foreach(XmlElement section in fltdoc.SelectNodes("/SimBase.Document/Flight.Sections/Section")) {
				if(section.GetAttribute("Name").Equals("Sim.0")) {
					foreach(XmlElement prop in section.SelectNodes("Property")) {
						if(prop.GetAttribute("Name").Equals("Sim")) {
							section.RemoveChild(prop);
							XmlNode newProp = fltdoc.CreateNode(XmlNodeType.Element, "Property", "");
							((XmlElement)newProp).SetAttribute("Name", "Sim");
							((XmlElement)newProp).SetAttribute("Value", title);
							section.AppendChild(newProp);
							break;
						}
					}
				}
			}

			using StreamWriter sw = new StreamWriter(fileName, false, System.Text.Encoding.UTF8);
			fltdoc.Save(sw);
			sw.Close();
		}

		/// <summary>
		/// Altitude is set to 0 and SimOnGround to True, while pitch and bank are left unchanged.
		/// Heading is written in degrees with 14 decimals and a leading + when not negative.
		/// </summary>
		public void SetNewPosition(GeoLocation loc) {
			foreach(XmlElement section in fltdoc.SelectNodes("/SimBase.Document/Flight.Sections/Section")) {
				if(section.GetAttribute("Name").Equals("SimVars.0")) {
					List<XmlNode> newProps = new List<XmlNode>();

					// Each matched property is removed at once and its replacement held back, so
					// updated properties end up at the end of the section.
					foreach(XmlElement prop in section.SelectNodes("Property")) {
						if(prop.GetAttribute("Name").Equals("Latitude")) {
							newProps.Add(ChangeNodeProperty(section, prop, "Latitude", Definitions.Instance.GetLatStr(loc.Latitude)));
						}
						if(prop.GetAttribute("Name").Equals("Longitude")) {
							newProps.Add(ChangeNodeProperty(section, prop, "Longitude", Definitions.Instance.GetLonStr(loc.Longitude)));
						}
						if(prop.GetAttribute("Name").Equals("Altitude")) {
							newProps.Add(ChangeNodeProperty(section, prop, "Altitude", "0"));
						}
						if(prop.GetAttribute("Name").Equals("Heading")) {
							newProps.Add(ChangeNodeProperty(section, prop, "Heading", ((loc.Heading >= 0) ? "+" : "") + Math.Round(GeoCalc.RadiansToDegrees(loc.Heading), 14).ToString("F14", Definitions.Instance.culture)));
						}
						if(prop.GetAttribute("Name").Equals("SimOnGround")) {
							newProps.Add(ChangeNodeProperty(section, prop, "SimOnGround", "True"));
						}
					}

					// Replacements are appended only once the scan of the original properties is
					// done.
					foreach(XmlNode node in newProps)
						section.AppendChild(node);

				}
			}

			using StreamWriter sw = new StreamWriter(fileName, false, System.Text.Encoding.UTF8);
			fltdoc.Save(sw);
			sw.Close();
		}

		/// <summary>
		/// Splits timestamp seconds the same way as the text form, so 3725 gives 1 h, 2 min and 5
		/// s. The values are written into the DateTimeSeason section.
		/// </summary>
		public void SetNewTime(int year, int dayOfYear, int timestamp) {

			int hours = (timestamp / 60) / 60;
			int minutes = (timestamp - (hours * 60 * 60)) / 60;
			int seconds = timestamp - (hours * 60 * 60) - (minutes * 60);

			foreach(XmlElement section in fltdoc.SelectNodes("/SimBase.Document/Flight.Sections/Section")) {
				if(section.GetAttribute("Name").Equals("DateTimeSeason")) {
					List<XmlNode> newProps = new List<XmlNode>();

					foreach(XmlElement prop in section.SelectNodes("Property")) {
						if(prop.GetAttribute("Name").Equals("Year")) {
							newProps.Add(ChangeNodeProperty(section, prop, "Year", "" + year));
						}
						if(prop.GetAttribute("Name").Equals("Day")) {
							newProps.Add(ChangeNodeProperty(section, prop, "Day", "" + dayOfYear));
						}
						if(prop.GetAttribute("Name").Equals("Hours")) {
							newProps.Add(ChangeNodeProperty(section, prop, "Hours", "" + hours));
						}
						if(prop.GetAttribute("Name").Equals("Minutes")) {
							newProps.Add(ChangeNodeProperty(section, prop, "Minutes", "" + minutes));
						}
						if(prop.GetAttribute("Name").Equals("Seconds")) {
							newProps.Add(ChangeNodeProperty(section, prop, "Seconds", "" + seconds));
						}
					}

					foreach(XmlNode node in newProps)
						section.AppendChild(node);
				}
			}

			using StreamWriter sw = new StreamWriter(fileName, false, System.Text.Encoding.UTF8);
			fltdoc.Save(sw);
			sw.Close();
		}

		/// <summary>
		/// Removes the old property and returns an unattached replacement; the caller has to append
		/// it, or the property is lost.
		/// </summary>
		private XmlNode ChangeNodeProperty(XmlElement section,XmlElement property, string name, string newValue) {
			section.RemoveChild(property);
			XmlNode newProp = fltdoc.CreateNode(XmlNodeType.Element, "Property", "");
			((XmlElement)newProp).SetAttribute("Name", name);
			((XmlElement)newProp).SetAttribute("Value", newValue);
			return newProp;
		}

	}
}
