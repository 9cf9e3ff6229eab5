/*
 * Holds one aircraft position together with attitude, speed and aircraft data as mutable
 * properties. The short constructors set only the location, the long one sets every field it
 * takes, and clone copies an instance through that long constructor. Equality looks only at
 * latitude, longitude and altitude.
 */
using System;

namespace WhereAreMyAircraft
{
	public class GeoLocation
	{
		public string Title { get; set; }
		public double Latitude { get; set; }
		public double Longitude { get; set; }
		public double Altitude { get; set; }
		public double Pitch { get; set; }
		public double Bank { get; set; }
		public double Heading { get; set; }
		public double Speed { get; set; }
		public double Wingspan { get; set; }
		public long OnGround { get; set; }
		public bool ParkingBrakeOn { get; set; }
		public string Name { get; set; }
		public string ICAO { get; set; }
		public double CruiseSpeed { get;set; }
		public long NumberOfEngines { get; set; }
		public long EngineType { get; set; }

		/// <summary>
		/// The only constructor that turns ParkingBrakeOn on by default; the three-value
		/// constructor leaves it false.
		/// </summary>
		public GeoLocation(double lat, double lon) {
			Latitude = lat;
			Longitude = lon;
			ParkingBrakeOn = true;
		}

		public GeoLocation(double lat, double lon, double alt) {
			Latitude = lat;
			Longitude = lon;
			Altitude = alt;
		}

		/// <summary>
		/// Three parameters share their property's name, so those assignments need this. to reach
		/// the property rather than the parameter.
		/// </summary>
		public GeoLocation(string title, double lat, double lon, double alt, double pitch, double bank, double heading, double speed, double wingspan, long OnGround, bool ParkingBrakeOn, double CruiseSpeed, long numEngines, long engineType) {
			Title = title;
			Latitude = lat;
			Longitude = lon;
			Altitude = alt;
			Pitch = pitch;
			Bank = bank;
			Heading = heading;
			Speed = speed;
			Wingspan = wingspan;
			this.OnGround = OnGround;
			this.ParkingBrakeOn = ParkingBrakeOn;
			this.CruiseSpeed = CruiseSpeed;
			NumberOfEngines = numEngines;
			EngineType = engineType;
		}

		/// <summary>
		/// Name and ICAO are not constructor parameters, so the copy leaves them null.
		/// </summary>
		public GeoLocation clone() {
			return new GeoLocation(Title,Latitude,Longitude,Altitude,Pitch,Bank,Heading,Speed,Wingspan,OnGround,ParkingBrakeOn,CruiseSpeed,NumberOfEngines,EngineType);
		}

		/// <summary>
		/// Coordinates must match exactly as doubles. Any argument that is not a GeoLocation falls
		/// back to reference equality.
		/// </summary>
		public override bool Equals(object obj)
		{
			if(obj is GeoLocation) {
				return Latitude==((GeoLocation)obj).Latitude && Longitude==((GeoLocation)obj).Longitude && Altitude==((GeoLocation)obj).Altitude;
			} else
				return base.Equals(obj);
		}

		public override int GetHashCode() {
			return base.GetHashCode();
		}

	}
}
