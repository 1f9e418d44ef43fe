namespace TelemetryService.Avro
{
  [System.CodeDom.Compiler.GeneratedCodeAttribute("avrogen", "1.12.0+8c27801dc8d42ccc00997f25c0b8f45f8d4a233e")]
  public class TelemetryRawPayload : global::Avro.Specific.ISpecificRecord
  {
    public static global::Avro.Schema _SCHEMA = global::Avro.Schema.Parse(@"{""type"":""record"",""name"":""TelemetryRawPayload"",""namespace"":""TelemetryService.Avro"",""fields"":[{""name"":""LapDistPct"",""type"":""float""},{""name"":""Speed"",""type"":""double""},{""name"":""Throttle"",""type"":""float""},{""name"":""Brake"",""type"":""float""},{""name"":""LapDist"",""type"":""float""},{""name"":""RPM"",""type"":""float""},{""name"":""Gear"",""type"":""int""},{""name"":""SteeringAngle"",""type"":""float""},{""name"":""YawRate"",""type"":""float""},{""name"":""PitchRate"",""type"":""float""},{""name"":""RollRate"",""type"":""float""},{""name"":""YawNorth"",""type"":""float""},{""name"":""VelocityX"",""type"":""float""},{""name"":""VelocityY"",""type"":""float""},{""name"":""VelocityZ"",""type"":""float""},{""name"":""VertAccel"",""type"":""float""},{""name"":""LatAccel"",""type"":""float""},{""name"":""LongAccel"",""type"":""float""},{""name"":""ABSActive"",""type"":""boolean""},{""name"":""CurrentTime"",""type"":""double""}]}");

    private float _LapDistPct;
    private double _Speed;
    private float _Throttle;
    private float _Brake;
    private float _LapDist;
    private float _RPM;
    private int _Gear;
    private float _SteeringAngle;
    private float _YawRate;
    private float _PitchRate;
    private float _RollRate;
    private float _YawNorth;
    private float _VelocityX;
    private float _VelocityY;
    private float _VelocityZ;
    private float _VertAccel;
    private float _LatAccel;
    private float _LongAccel;
    private bool _ABSActive;
    private double _CurrentTime;

    /// <summary>
    /// The schema of this record
    /// </summary>
    public virtual global::Avro.Schema Schema => _SCHEMA;
    /// <summary>
    /// LapDistPct Property
    /// </summary>
    public float LapDistPct
    {
      get => _LapDistPct;
      set => _LapDistPct = value;
    }

    /// <summary>
    /// Speed Property
    /// </summary>
    public double Speed
    {
      get => _Speed;
      set => _Speed = value;
    }

    /// <summary>
    /// Throttle Property
    /// </summary>
    public float Throttle
    {
      get => _Throttle;
      set => _Throttle = value;
    }

    /// <summary>
    /// Brake Property
    /// </summary>
    public float Brake
    {
      get => _Brake;
      set => _Brake = value;
    }

    /// <summary>
    /// LapDist Property
    /// </summary>
    public float LapDist
    {
      get => _LapDist;
      set => _LapDist = value;
    }

    /// <summary>
    /// RPM Property
    /// </summary>
    public float RPM
    {
      get => _RPM;
      set => _RPM = value;
    }

    /// <summary>
    /// Gear Property
    /// </summary>
    public int Gear
    {
      get => _Gear;
      set => _Gear = value;
    }

    /// <summary>
    /// SteeringAngle Property
    /// </summary>
    public float SteeringAngle
    {
      get => _SteeringAngle;
      set => _SteeringAngle = value;
    }

    /// <summary>
    /// YawRate Property
    /// </summary>
    public float YawRate
    {
      get => _YawRate;
      set => _YawRate = value;
    }

    /// <summary>
    /// PitchRate Property
    /// </summary>
    public float PitchRate
    {
      get => _PitchRate;
      set => _PitchRate = value;
    }

    /// <summary>
    /// RollRate Property
    /// </summary>
    public float RollRate
    {
      get => _RollRate;
      set => _RollRate = value;
    }

    /// <summary>
    /// YawNorth Property
    /// </summary>
    public float YawNorth
    {
      get => _YawNorth;
      set => _YawNorth = value;
    }

    /// <summary>
    /// VelocityX Property
    /// </summary>
    public float VelocityX
    {
      get => _VelocityX;
      set => _VelocityX = value;
    }

    /// <summary>
    /// VelocityY Property
    /// </summary>
    public float VelocityY
    {
      get => _VelocityY;
      set => _VelocityY = value;
    }

    /// <summary>
    /// VelocityZ Property
    /// </summary>
    public float VelocityZ
    {
      get => _VelocityZ;
      set => _VelocityZ = value;
    }

    /// <summary>
    /// VertAccel Property
    /// </summary>
    public float VertAccel
    {
      get => _VertAccel;
      set => _VertAccel = value;
    }

    /// <summary>
    /// LatAccel Property
    /// </summary>
    public float LatAccel
    {
      get => _LatAccel;
      set => _LatAccel = value;
    }

    /// <summary>
    /// LongAccel Property
    /// </summary>
    public float LongAccel
    {
      get => _LongAccel;
      set => _LongAccel = value;
    }

    /// <summary>
    /// ABSActive Property
    /// </summary>
    public bool ABSActive
    {
      get => _ABSActive;
      set => _ABSActive = value;
    }

    /// <summary>
    /// CurrentTime Property
    /// </summary>
    public double CurrentTime
    {
      get => _CurrentTime;
      set => _CurrentTime = value;
    }


    /// <summary>
    /// Gets the value of a field of this record. For internal use only.
    /// </summary>
    /// <param name="fieldPos">The position of the field to get</param>
    /// <returns>The value of the field with position fieldPos of this record</returns>
    public virtual object Get(int fieldPos)
    {
      switch (fieldPos)
      {
        case 0:
          return LapDistPct;
        case 1:
          return Speed;
        case 2:
          return Throttle;
        case 3:
          return Brake;
        case 4:
          return LapDist;
        case 5:
          return RPM;
        case 6:
          return Gear;
        case 7:
          return SteeringAngle;
        case 8:
          return YawRate;
        case 9:
          return PitchRate;
        case 10:
          return RollRate;
        case 11:
          return YawNorth;
        case 12:
          return VelocityX;
        case 13:
          return VelocityY;
        case 14:
          return VelocityZ;
        case 15:
          return VertAccel;
        case 16:
          return LatAccel;
        case 17:
          return LongAccel;
        case 18:
          return ABSActive;
        case 19:
          return CurrentTime;
        default:
          throw new global::Avro.AvroRuntimeException("Bad index " + fieldPos + " in Get()");
      }
    }
    /// <summary>
    /// Sets the value of a field of this record. For internal use only.
    /// </summary>
    /// <param name="fieldPos">The position of the field to get</param>
    /// <param name="fieldValue">The value of the field with position fieldPos of this record</param>
    public virtual void Put(int fieldPos, object fieldValue)
    {
      switch (fieldPos)
      {
        case 0:
          LapDistPct = (System.Single)fieldValue;
          break;
        case 1:
          Speed = (System.Double)fieldValue;
          break;
        case 2:
          Throttle = (System.Single)fieldValue;
          break;
        case 3:
          Brake = (System.Single)fieldValue;
          break;
        case 4:
          LapDist = (System.Single)fieldValue;
          break;
        case 5:
          RPM = (System.Single)fieldValue;
          break;
        case 6:
          Gear = (System.Int32)fieldValue;
          break;
        case 7:
          SteeringAngle = (System.Single)fieldValue;
          break;
        case 8:
          YawRate = (System.Single)fieldValue;
          break;
        case 9:
          PitchRate = (System.Single)fieldValue;
          break;
        case 10:
          RollRate = (System.Single)fieldValue;
          break;
        case 11:
          YawNorth = (System.Single)fieldValue;
          break;
        case 12:
          VelocityX = (System.Single)fieldValue;
          break;
        case 13:
          VelocityY = (System.Single)fieldValue;
          break;
        case 14:
          VelocityZ = (System.Single)fieldValue;
          break;
        case 15:
          VertAccel = (System.Single)fieldValue;
          break;
        case 16:
          LatAccel = (System.Single)fieldValue;
          break;
        case 17:
          LongAccel = (System.Single)fieldValue;
          break;
        case 18:
          ABSActive = (System.Boolean)fieldValue;
          break;
        case 19:
          CurrentTime = (System.Double)fieldValue;
          break;
        default:
          throw new global::Avro.AvroRuntimeException("Bad index " + fieldPos + " in Put()");
      }
    }

  }
}
