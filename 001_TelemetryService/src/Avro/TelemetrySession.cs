/*
 * Avro specific record describing a session event rather than a sample. It holds a session key,
 * simulator name, an iRacing id, track and car ids, the session stamp, a sub-session name and an
 * action string, and it has no nested payload. Serializers reach the fields by position through
 * Get and Put, with positions 0 to 7 matching the field order in _SCHEMA, so all three must change
 * together.
 */
using System;
using Avro;
using Avro.Specific;

namespace TelemetryService.Avro
{
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("avrogen", "1.12.0+8c27801dc8d42ccc00997f25c0b8f45f8d4a233e")]
	public class TelemetrySession : global::Avro.Specific.ISpecificRecord
	{
		public virtual global::Avro.Schema Schema
		{
			get
			{
				return TelemetrySession._SCHEMA;
			}
		}
		private string _SessionKey;
		private string _Simulator;
		private int _IracingId;
		private int _TrackId;
		private int _CarId;
		private string _SessionStamp;
		private string _SubSessionName;
		/// <summary>
		/// The schema types this as a plain string, so no set of allowed action values is enforced
		/// here.
		/// </summary>
		private string _Action;
		public string SessionKey
		{
			get
			{
				return this._SessionKey;
			}
			set
			{
				this._SessionKey = value;
			}
		}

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

		public int IracingId
		{
			get
			{
				return this._IracingId;
			}
			set
			{
				this._IracingId = value;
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

		public string SubSessionName
		{
			get
			{
				return this._SubSessionName;
			}
			set
			{
				this._SubSessionName = value;
			}
		}

		public string Action
		{
			get
			{
				return this._Action;
			}
			set
			{
				this._Action = value;
			}
		}

		/// <summary>
		/// Example: fieldPos 2 returns IracingId boxed as an int. Positions outside 0 to 7 throw
		/// AvroRuntimeException.
		/// </summary>
		public virtual object Get(int fieldPos)
		{
			switch (fieldPos)
			{
				case 0: return this.SessionKey;
				case 1: return this.Simulator;
				case 2: return this.IracingId;
				case 3: return this.TrackId;
				case 4: return this.CarId;
				case 5: return this.SessionStamp;
				case 6: return this.SubSessionName;
				case 7: return this.Action;
				default: throw new global::Avro.AvroRuntimeException("Bad index " + fieldPos + " in Get()");
			};
		}

		/// <summary>
		/// Casts must match exactly: a boxed non-int value, or null, passed for positions 2 to 4
		/// throws on unboxing. Positions outside 0 to 7 throw AvroRuntimeException.
		/// </summary>
		public virtual void Put(int fieldPos, object fieldValue)
		{
			switch (fieldPos)
			{
				case 0: this.SessionKey = (System.String)fieldValue; break;
				case 1: this.Simulator = (System.String)fieldValue; break;
				case 2: this.IracingId = (System.Int32)fieldValue; break;
				case 3: this.TrackId = (System.Int32)fieldValue; break;
				case 4: this.CarId = (System.Int32)fieldValue; break;
				case 5: this.SessionStamp = (System.String)fieldValue; break;
				case 6: this.SubSessionName = (System.String)fieldValue; break;
				case 7: this.Action = (System.String)fieldValue; break;
				default: throw new global::Avro.AvroRuntimeException("Bad index " + fieldPos + " in Put()");
			};
		}

		/// <summary>
		/// Parsed once at type initialization and shared by every instance through Schema. Each
		/// field is a required string or int, and the declared order fixes the positions Get and
		/// Put use.
		/// </summary>
		public static global::Avro.Schema _SCHEMA = global::Avro.Schema.Parse("{\"type\":\"record\",\"name\":\"TelemetrySession\",\"namespace\":\"TelemetryService.Avro" +
				"\",\"fields\":[{\"name\":\"SessionKey\",\"type\":\"string\"},{\"name\":\"Simulator\",\"type\":\"string\"},{" +
				"\"name\":\"IracingId\",\"type\":\"int\"},{\"name\":\"TrackId\",\"type\":\"int\"},{\"name\":\"CarId\",\"type\"" +
				":\"int\"},{\"name\":\"SessionStamp\",\"type\":\"string\"},{\"name\":\"SubSessionName\",\"type\":\"string\"},{" +
				"\"name\":\"Action\",\"type\":\"string\"}]}");
	}
}
