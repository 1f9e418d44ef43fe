/*
 * Avro specific record for one raw telemetry sample. It carries the session identity (simulator,
 * driver id, track, car, session stamp, sub-session type), a UTC timestamp, a lap number and a
 * nested TelemetryRawPayload holding the vehicle readings. Avro readers and writers reach the
 * fields only by position through Get and Put, and positions 0 to 8 must follow the field order
 * declared in _SCHEMA. Adding, removing or reordering a field means changing the schema string,
 * Get and Put together, or values land in the wrong slot.
 */
using System;
using Avro;
using Avro.Specific;

namespace TelemetryService.Avro
{
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("avrogen", "1.12.0+8c27801dc8d42ccc00997f25c0b8f45f8d4a233e")]
	public class TelemetryRawSnapshot : global::Avro.Specific.ISpecificRecord
	{
		/// <summary>
		/// Every instance returns the same static _SCHEMA, so the schema is parsed once per type,
		/// not once per record.
		/// </summary>
		public virtual global::Avro.Schema Schema
		{
			get
			{
				return TelemetryRawSnapshot._SCHEMA;
			}
		}
		private string _Simulator;
		private string _SimulatorDriverId;
		private int _TrackId;
		private int _CarId;
		private string _SessionStamp;
		private string _SubSessionType;
		/// <summary>
		/// The timestamp is kept as text because the schema declares it a string; nothing here
		/// parses or checks its format.
		/// </summary>
		private string _TsUtc;
		private int _Lap;
		/// <summary>
		/// Nested record whose fields (lap distance, speed, pedals, RPM, gear, steering, rotation
		/// rates, velocities, accelerations, ABS flag and current time) are declared inline in
		/// _SCHEMA.
		/// </summary>
		private TelemetryRawPayload _Payload;
		public string Simulator
		{
			get
			{
				return this._Simulator;
			}
			set
			{
				this._Simulator = value;
			}
		}

		public string SimulatorDriverId
		{
			get
			{
				return this._SimulatorDriverId;
			}
			set
			{
				this._SimulatorDriverId = value;
			}
		}

		public int TrackId
		{
			get
			{
				return this._TrackId;
			}
			set
			{
				this._TrackId = value;
			}
		}

		public int CarId
		{
			get
			{
				return this._CarId;
			}
			set
			{
				this._CarId = value;
			}
		}

		public string SessionStamp
		{
			get
			{
				return this._SessionStamp;
			}
			set
			{
				this._SessionStamp = value;
			}
		}

		public string SubSessionType
		{
			get
			{
				return this._SubSessionType;
			}
			set
			{
				this._SubSessionType = value;
			}
		}

		public string TsUtc
		{
			get
			{
				return this._TsUtc;
			}
			set
			{
				this._TsUtc = value;
			}
		}

		public int Lap
		{
			get
			{
				return this._Lap;
			}
			set
			{
				this._Lap = value;
			}
		}

		public TelemetryRawPayload Payload
		{
			get
			{
				return this._Payload;
			}
			set
			{
				this._Payload = value;
			}
		}

		/// <summary>
		/// Maps a schema position to a property, boxing value types; for example fieldPos 7 returns
		/// Lap as a boxed int. Any position outside 0 to 8, such as 9 or -1, throws
		/// AvroRuntimeException.
		/// </summary>
		public virtual object Get(int fieldPos)
		{
			switch (fieldPos)
			{
				case 0: return this.Simulator;
				case 1: return this.SimulatorDriverId;
				case 2: return this.TrackId;
				case 3: return this.CarId;
				case 4: return this.SessionStamp;
				case 5: return this.SubSessionType;
				case 6: return this.TsUtc;
				case 7: return this.Lap;
				case 8: return this.Payload;
				default: throw new global::Avro.AvroRuntimeException("Bad index " + fieldPos + " in Get()");
			};
		}

		/// <summary>
		/// Unboxes or casts fieldValue to the exact property type. A boxed long passed for TrackId,
		/// or null for any int slot, throws instead of converting. Positions outside 0 to 8 throw
		/// AvroRuntimeException.
		/// </summary>
		public virtual void Put(int fieldPos, object fieldValue)
		{
			switch (fieldPos)
			{
				case 0: this.Simulator = (System.String)fieldValue; break;
				case 1: this.SimulatorDriverId = (System.String)fieldValue; break;
				case 2: this.TrackId = (System.Int32)fieldValue; break;
				case 3: this.CarId = (System.Int32)fieldValue; break;
				case 4: this.SessionStamp = (System.String)fieldValue; break;
				case 5: this.SubSessionType = (System.String)fieldValue; break;
				case 6: this.TsUtc = (System.String)fieldValue; break;
				case 7: this.Lap = (System.Int32)fieldValue; break;
				case 8: this.Payload = (TelemetryRawPayload)fieldValue; break;
				default: throw new global::Avro.AvroRuntimeException("Bad index " + fieldPos + " in Put()");
			};
		}

		/// <summary>
		/// Parsed from JSON once when the type initializes. Its field order defines the positions
		/// used by Get and Put, and it also defines the TelemetryRawPayload record in the same
		/// namespace.
		/// </summary>
		public static global::Avro.Schema _SCHEMA = global::Avro.Schema.Parse("{\"type\":\"record\",\"name\":\"TelemetryRawSnapshot\",\"namespace\":\"TelemetryService.Avro\",\"fields\":[" +
				"{\"name\":\"Simulator\",\"type\":\"string\"},{\"name\":\"SimulatorDriverId\",\"type\":\"string\"},{\"name\":\"" +
				"TrackId\",\"type\":\"int\"},{\"name\":\"CarId\",\"type\":\"int\"},{\"name\":\"SessionStamp\",\"type\":\"strin" +
				"g\"},{\"name\":\"SubSessionType\",\"type\":\"string\"},{\"name\":\"TsUtc\",\"type\":\"string\"},{\"name\":\"Lap" +
				"\",\"type\":\"int\"},{\"name\":\"Payload\",\"type\":{\"type\":\"record\",\"name\":\"TelemetryRawPayload\",\"names" +
				"pace\":\"TelemetryService.Avro\",\"fields\":[{\"name\":\"LapDistPct\",\"type\":\"float\"},{\"name\":\"Speed\",\"" +
				"type\":\"double\"},{\"name\":\"Throttle\",\"type\":\"float\"},{\"name\":\"Brake\",\"type\":\"float\"},{\"name" +
				"\":\"LapDist\",\"type\":\"float\"},{\"name\":\"RPM\",\"type\":\"float\"},{\"name\":\"Gear\",\"type\":\"int\"},{" +
				"\"name\":\"SteeringAngle\",\"type\":\"float\"},{\"name\":\"YawRate\",\"type\":\"float\"},{\"name\":\"PitchRat" +
				"e\",\"type\":\"float\"},{\"name\":\"RollRate\",\"type\":\"float\"},{\"name\":\"YawNorth\",\"type\":\"float\"},{\"" +
				"name\":\"VelocityX\",\"type\":\"float\"},{\"name\":\"VelocityY\",\"type\":\"float\"},{\"name\":\"VelocityZ\",\"" +
				"type\":\"float\"},{\"name\":\"VertAccel\",\"type\":\"float\"},{\"name\":\"LatAccel\",\"type\":\"float\"},{\"na" +
				"me\":\"LongAccel\",\"type\":\"float\"},{\"name\":\"ABSActive\",\"type\":\"boolean\"},{\"name\":\"CurrentTime\"," +
				"\"type\":\"double\"}]}}]}");
	}
}
