/*
 * Reads a plain-text saved-flight file, made of bracketed sections of key=value lines, and writes
 * changed copies of it back. The constructor keeps every raw line in body. It also picks the model
 * name from the Sim.0 section, and position, attitude and ground state from SimVars.0. ResetATC,
 * ResetAll and the SetNew methods each rebuild the whole file from body and overwrite fileName in
 * ISO-8859-1. body is never changed after loading, so each write starts from the file as first
 * read, and a second write discards the first one's edits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace WhereAreMyAircraft
{
	public class SavedSimText
	{
		/// <summary>
		/// Every line as read, comments included; all writers copy from this list.
		/// </summary>
		public List<string> body = new List<string>();
		public string fileName;
		public string modelName;
		/// <summary>
		/// Latitude and longitude are signed decimal degrees; pitch, bank and heading hold radians
		/// converted from the file's degrees.
		/// </summary>
		public double latitude;
		public double longitude;
		public double altitude;
		public double pitch;
		public double bank;
		public double heading;
		public double zVelocity;
		public bool onGround;

		/// <summary>
		/// Appended by the reset methods right after the EFIS section: an empty line, then the
		/// three ATC managers with zero agents, aircraft and frequency nodes.
		/// </summary>
		public string[] noAtcAircraft = {
			"",
			"[ATC_AgentManager]",
			"NumberofAgents=0",
			"",
			"[ATC_AircraftManager]",
			"NumberofAircraft=0",
			"",
			"[ATC_MessageSystem]",
			"FrequencyNodes=0",
		};

		public SavedSimText(string filename) {
			using StreamReader sr = new StreamReader(filename, System.Text.Encoding.GetEncoding("ISO-8859-1"), true);
			fileName = filename;
			string line;

			// Each line goes into body before any test, so comment lines are kept for rewriting
			// even though they are skipped for parsing.
			while((line = sr.ReadLine()) != null) {
				body.Add(line);
				if(line.Trim().StartsWith("//") || line.Trim().StartsWith(";")) {
					continue;
				}
				// A trailing // comment is cut off before keys are matched.
				if(line.Contains("//")) {
					line = line.Substring(0, line.IndexOf("//"));
				}

				// Reads on until a line containing "[", which is the next section header. That
				// header is left in line, so the SimVars.0 test below still sees it when SimVars.0
				// directly follows Sim.0.
				if(line.ToLower().Contains("sim.0")) {
					while((line = sr.ReadLine()) != null) {
						body.Add(line);
						if(line.Trim().StartsWith("//") || line.Trim().StartsWith(";")) {
							continue;
						}
						if(line.Contains("//")) {
							line = line.Substring(0, line.IndexOf("//"));
						}
						if(line.Contains("[")) {
							break;
						}
						if(line.ToLower().Contains("sim=")) {
							string[] parts = line.Split('=');
							// Only the text between the first and second '=' is kept, so a title
							// containing '=' is cut there.
							modelName = parts[1].Trim();
						}
					}
				}

				if(line.ToLower().Contains("simvars.0")) {
					while((line = sr.ReadLine()) != null) {
						body.Add(line);
						if(line.Trim().StartsWith("//") || line.Trim().StartsWith(";")) {
							continue;
						}
						if(line.Contains("//")) {
							line = line.Substring(0, line.IndexOf("//"));
						}
						if(line.Contains("[")) {
							break;
						}
						// Only lines with exactly one '=' are read. Keys match by case-insensitive
						// substring, so a later line whose key contains the same word overwrites
						// the value.
						string[] parts = line.Split('=');
						if(parts.Length == 2) {
							if(parts[0].ToLower().Contains("Latitude".ToLower())) {
								latitude = ParseLatitude(parts[1].Trim());
							}
							if(parts[0].ToLower().Contains("Longitude".ToLower())) {
								longitude = ParseLongitude(parts[1].Trim());
							}
							if(parts[0].ToLower().Contains("Altitude".ToLower())) {
								altitude = Double.Parse(parts[1].Trim(), Definitions.Instance.numberFormat);
							}
							if(parts[0].ToLower().Contains("Pitch".ToLower())) {
								pitch = GeoCalc.DegreesToRadians(Double.Parse(parts[1].Trim(), Definitions.Instance.numberFormat));
							}
							if(parts[0].ToLower().Contains("Bank".ToLower())) {
								bank = GeoCalc.DegreesToRadians(Double.Parse(parts[1].Trim(), Definitions.Instance.numberFormat));
							}
							if(parts[0].ToLower().Contains("Heading".ToLower())) {
								heading = GeoCalc.DegreesToRadians(Double.Parse(parts[1].Trim(), Definitions.Instance.numberFormat));
							}
							if(parts[0].ToLower().Contains("ZVelBodyAxis".ToLower())) {
								zVelocity = Double.Parse(parts[1].Trim(), Definitions.Instance.numberFormat);
							}
							if(parts[0].ToLower().Contains("SimOnGround".ToLower())) {
								// Boolean.Parse accepts True or False in any case and throws on
								// other text.
								onGround = Boolean.Parse(parts[1].Trim());
							}
						}
					}
				}
			}
			sr.Close();
		}

		/// <summary>
		/// Expects three space-separated parts: a hemisphere letter with degrees and a trailing
		/// sign, minutes with a trailing mark, and seconds with a trailing mark. "N47° 27' 36.00\""
		/// gives 47 + 27/60 + 36/3600 = 47.46, and an S prefix makes it -47.46. Degrees are parsed
		/// with the current culture, while minutes and seconds use the shared number format.
		/// </summary>
		public double ParseLatitude(string latStr) {
			double ret = 0;
			string[] parts = latStr.Split(' ');
			ret = Double.Parse(parts[0].Substring(1, parts[0].Length - 2));
			ret += Double.Parse(parts[1].Substring(0, parts[1].Length - 1), Definitions.Instance.numberFormat) / 60.0;
			ret += Double.Parse(parts[2].Substring(0, parts[2].Length - 1),Definitions.Instance.numberFormat) / 60.0 / 60.0;
			if(parts[0].ToLower().StartsWith("s")) {
				ret *= -1;
			}
			return ret;
		}

		/// <summary>
		/// Same layout as latitude; a W prefix makes the result negative, so "W122° 18' 0.00\""
		/// gives -122.3.
		/// </summary>
		public double ParseLongitude(string lonStr) {
			double ret = 0;
			string[] parts = lonStr.Split(' ');
			ret = Double.Parse(parts[0].Substring(1, parts[0].Length - 2));
			ret += Double.Parse(parts[1].Substring(0, parts[1].Length - 1),Definitions.Instance.numberFormat) / 60.0;
			ret += Double.Parse(parts[2].Substring(0, parts[2].Length - 1),Definitions.Instance.numberFormat) / 60.0 / 60.0;
			if(parts[0].ToLower().StartsWith("w")) {
				ret *= -1;
			}
			return ret;
		}

		/// <summary>
		/// Rewrites the file with FreeFlight set to pushback and weather set to live. The GPS and
		/// ATC flight-plan sections are removed and the ATC managers emptied.
		/// </summary>
		public void ResetATC() {

			List<string> lines = new List<string>();
			// With an EFIS section the empty ATC managers come from noAtcAircraft, so the file's own
			// ATC manager sections are dropped and not written a second time.
			bool efis = body.Any(l => l.StartsWith("[EFIS]"));
			int count = 0;
			while(count < body.Count) {
				string line = body[count];
				bool add = true;

				// Copies the EFIS section up to its first blank line, then inserts noAtcAircraft;
				// that blank line stays in line and is copied by the add branch.
				if(line.StartsWith("[EFIS]") ) {
					while(!line.Trim().Equals("")) {
						lines.Add(line);
						count++;
						line = body[count];
					}
					lines.AddRange(noAtcAircraft);
				}

				//Change freeflight state to preflight pushback
				if(line.StartsWith("[FreeFlight")) {
					// Skips the header and its lines. line is left on the next header, which the
					// later checks in this same pass handle, so neighbouring sections are each
					// processed.
					count++;
					while(!(line = body[count]).StartsWith("[")) {
						count++;
					}
					// The whole section is replaced by this single flight-state key.
					lines.Add("[FreeFlight]");
					lines.Add("FirstFlightState=PREFLIGHT_PUSHBACK");
					lines.Add(""); //Add blank line after freeflight
					add = false;
				}

				//Remove the ATC and GPS nodes
				if(line.StartsWith("[GPS_Engine]") || line.StartsWith("[ATC_Aircraft") || line.StartsWith("[ATC_ActiveFlightPlan")) {
					count++;
					while(!(line = body[count]).StartsWith("[")) {
						count++;
					}
					add = false;
				}
				if(line.StartsWith("[ATC_AgentManager")) {
					count++;
					while(!(line = body[count]).StartsWith("[")) {
						count++;
					}
					if(!efis) {
						lines.Add("[ATC_AgentManager]");
						lines.Add("NumberofAgents=0");
						lines.Add("");
					}
					add = false;
				}
				if(line.StartsWith("[ATC_AircraftManager")) {
					count++;
					while(!(line = body[count]).StartsWith("[")) {
						count++;
					}
					if(!efis) {
						lines.Add("[ATC_AircraftManager]");
						lines.Add("NumberofAircraft=0");
						lines.Add("");
					}
					add = false;
				}
				if(line.StartsWith("[ATC_MessageSystem")) {
					count++;
					while(!(line = body[count]).StartsWith("[")) {
						count++;
					}
					if(!efis) {
						lines.Add("[ATC_MessageSystem]");
						lines.Add("FrequencyNodes=0");
						lines.Add("");
					}
					add = false;
				}

				if(line.StartsWith("[Weather]")) {
					count++;
					while(!(line = body[count]).StartsWith("[")) {
						count++;
					}
					// Whatever weather settings the section held are replaced by live weather.
					lines.Add("[Weather]");
					lines.Add("UseLiveWeather=True");
					lines.Add("WeatherCanBeLive=True");
					lines.Add("");
					add = false;
				}

				// When a branch skipped a section, count already points at the next header, which
				// the next pass examines.
				if(add) {
					lines.Add(line);
					count++;
				}
			}

			// The file is deleted and then written again in full from lines.
			File.Delete(fileName);
			using StreamWriter sw = new StreamWriter(fileName,false,System.Text.Encoding.GetEncoding("ISO-8859-1"));
			foreach(string s in lines)
				sw.WriteLine(s);
			sw.Close();

		}

		/// <summary>
		/// Same rewrite as ResetATC, but sections whose header starts with "[Arrival" are removed
		/// too.
		/// </summary>
		public void ResetAll() {
			List<string> lines = new List<string>();
			// With an EFIS section the empty ATC managers come from noAtcAircraft, so the file's own
			// ATC manager sections are dropped and not written a second time.
			bool efis = body.Any(l => l.StartsWith("[EFIS]"));
			int count = 0;
			while(count < body.Count) {
				string line = body[count];
				bool add = true;

				if(line.StartsWith("[EFIS]")) {
					while(!line.Trim().Equals("")) {
						lines.Add(line);
						count++;
						line = body[count];
					}
					lines.AddRange(noAtcAircraft);
				}

				//Change freeflight state to preflight pushback
				if(line.StartsWith("[FreeFlight")) {
					count++;
					while(!(line = body[count]).StartsWith("[")) {
						count++;
					}
					lines.Add("[FreeFlight]");
					lines.Add("FirstFlightState=PREFLIGHT_PUSHBACK");
					lines.Add(""); //Add blank line after freeflight
					add = false;
				}

				//Remove the ATC and GPS nodes
				if(line.StartsWith("[Arrival") || line.StartsWith("[GPS_Engine]") || line.StartsWith("[ATC_Aircraft") || line.StartsWith("[ATC_ActiveFlightPlan")) {
					count++;
					while(!(line = body[count]).StartsWith("[")) {
						count++;
					}
					add = false;
				}
				if(line.StartsWith("[ATC_AgentManager")) {
					count++;
					while(!(line = body[count]).StartsWith("[")) {
						count++;
					}
					if(!efis) {
						lines.Add("[ATC_AgentManager]");
						lines.Add("NumberofAgents=0");
						lines.Add("");
					}
					add = false;
				}
				if(line.StartsWith("[ATC_AircraftManager")) {
					count++;
					while(!(line = body[count]).StartsWith("[")) {
						count++;
					}
					if(!efis) {
						lines.Add("[ATC_AircraftManager]");
						lines.Add("NumberofAircraft=0");
						lines.Add("");
					}
					add = false;
				}
				if(line.StartsWith("[ATC_MessageSystem")) {
					count++;
					while(!(line = body[count]).StartsWith("[")) {
						count++;
					}
					if(!efis) {
						lines.Add("[ATC_MessageSystem]");
						lines.Add("FrequencyNodes=0");
						lines.Add("");
					}
					add = false;
				}

				if(line.StartsWith("[Weather]")) {
					count++;
					while(!(line = body[count]).StartsWith("[")) {
						count++;
					}
					lines.Add("[Weather]");
					lines.Add("UseLiveWeather=True");
					lines.Add("WeatherCanBeLive=True");
					lines.Add("");
					add = false;
				}

				if(add) {
					lines.Add(line);
					count++;
				}
			}

			File.Delete(fileName);
			using StreamWriter sw = new StreamWriter(fileName, false, System.Text.Encoding.GetEncoding("ISO-8859-1"));
			foreach(string s in lines)
				sw.WriteLine(s);
			sw.Close();
		}

		/// <summary>
		/// Copies body back and replaces every line that starts with "sim=" (after trimming and
		/// ignoring case) with "Sim=" plus the title. "SimOnGround=" lines are not touched, since
		/// "sim" is followed by "o" there. The replaced line loses its indentation.
		/// </summary>
		public void SetNewModel(string title) {
			using StreamWriter sw = new StreamWriter(fileName,false, System.Text.Encoding.GetEncoding("ISO-8859-1"));
			foreach(string line in body) {
				if(line.ToLower().Trim().StartsWith("sim=")) {
					sw.WriteLine("Sim=" + title);
				}
				else {
					sw.WriteLine(line);
				}
			}
			sw.Close();
		}

		/// <summary>
		/// Lines are matched by key prefix in any section, not only in SimVars.0. Altitude is
		/// forced to 0 and SimOnGround to True, while pitch and bank keep their old values.
		/// </summary>
		public void SetNewPosition(GeoLocation loc) {
			using StreamWriter sw = new StreamWriter(fileName, false, System.Text.Encoding.GetEncoding("ISO-8859-1"));
			foreach(string line in body) {
				if(line.ToLower().Trim().StartsWith("Latitude=".ToLower())) {
					sw.WriteLine("Latitude=" + Definitions.Instance.GetLatStr(loc.Latitude));
				}
				else if(line.ToLower().Trim().StartsWith("Longitude=".ToLower())) {
					sw.WriteLine("Longitude=" + Definitions.Instance.GetLonStr(loc.Longitude));
				}
				else if(line.ToLower().Trim().StartsWith("Altitude=".ToLower())) {
					sw.WriteLine("Altitude=0");
				}
				else if(line.ToLower().Trim().StartsWith("Heading=".ToLower())) {
					// Heading is stored in radians and written in degrees with 14 decimals and a
					// leading + when not negative: π/2 becomes "+90.00000000000000".
					sw.WriteLine("Heading=" + ((loc.Heading >= 0)?"+":"") + Math.Round(GeoCalc.RadiansToDegrees(loc.Heading), 14).ToString("F14", Definitions.Instance.culture));
				}
				else if(line.ToLower().Trim().StartsWith("SimOnGround=".ToLower())) {
					// Concatenating the bool writes "True".
					sw.WriteLine("SimOnGround=" + true);
				}
				else {
					sw.WriteLine(line);
				}
			}
			sw.Close();
		}

		/// <summary>
		/// timestamp is a count of seconds split into hours, minutes and seconds: 45296 gives 12,
		/// 34 and 56. Hours are not wrapped, so 90000 gives 25 hours.
		/// </summary>
		public void SetNewTime(int year,int dayOfYear,int timestamp) {
			int hours = (timestamp / 60) / 60;
			int minutes = (timestamp - (hours * 60 * 60)) / 60;
			int seconds = timestamp - (hours * 60 * 60) - (minutes * 60);
			using StreamWriter sw = new StreamWriter(fileName, false,System.Text.Encoding.GetEncoding("ISO-8859-1"));
			foreach(string line in body) {
				if(line.ToLower().Trim().StartsWith("Year=".ToLower())) {
					sw.WriteLine("Year=" + year);
				}
				else if(line.ToLower().Trim().StartsWith("Day=".ToLower())) {
					sw.WriteLine("Day=" + dayOfYear);
				}
				else if(line.ToLower().Trim().StartsWith("Hours=".ToLower())) {
					sw.WriteLine("Hours=" + hours);
				}
				else if(line.ToLower().Trim().StartsWith("Minutes=".ToLower())) {
					sw.WriteLine("Minutes=" + minutes);
				}
				else if(line.ToLower().Trim().StartsWith("Seconds=".ToLower())) {
					sw.WriteLine("Seconds=" + seconds);
				} else {
					sw.WriteLine(line);
				}
			}
			sw.Close();
		}

	}
}
