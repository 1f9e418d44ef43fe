/*
 * Publishes telemetry to Kafka as Avro: session metadata to the session topic and raw snapshots to
 * the raw topic, each keyed by a session key. Two producers share one producer configuration and
 * one cached schema registry client. Both serialize against schemas that must already be
 * registered, because auto-registration is off. Each produce call awaits the broker's
 * acknowledgement and logs the partition and offset. Dispose flushes both producers before
 * releasing them and the registry client.
 */
using Avro.Generic;

using Avro.IO;

using Avro.Specific;

using Confluent.Kafka;
using Confluent.Kafka.SyncOverAsync;

using Confluent.SchemaRegistry;
using Confluent.SchemaRegistry.Serdes;
using HerboldRacing;
using System;
using System.IO.Compression;
using System.Text.Json;
using System.Threading.Tasks;
using TelemetryService.Avro;
using TelemetryService.Helpers;

namespace TelemetryService.Services
{
  public class KafkaProducer : IDisposable
  {
    /// <summary>
    /// This instance owns both producers and the registry client, and releases them only in
    /// Dispose.
    /// </summary>
    private readonly IProducer<string, TelemetrySession> _sessionProducer;
    private readonly IProducer<string, TelemetryRawSnapshot> _rawSnapshotProducer;
    private readonly CachedSchemaRegistryClient _schemaRegistry;


    // ---------------------------------------------------------
    // Constructor
    // ---------------------------------------------------------
    public KafkaProducer(string bootstrapServers, string schemaRegistryUrl)
    {
      // Acks.All with idempotence means a send counts as done only once all in-sync replicas have
      // it, and retries cannot write duplicates. Up to 3 retries are made, 100 ms apart, and
      // batches are LZ4-compressed.
      var config = new ProducerConfig
      {
        BootstrapServers = bootstrapServers,
        Acks = Acks.All,
        EnableIdempotence = true,
        CompressionType = CompressionType.Lz4,
        MessageSendMaxRetries = 3,
        RetryBackoffMs = 100
      };


      var registryConfig = new SchemaRegistryConfig { Url = schemaRegistryUrl };
      _schemaRegistry = new CachedSchemaRegistryClient(registryConfig);

      // With the topic strategy the subject is "<topic>-value", e.g. telemetry.raw-value.
      // UseLatestVersion makes the serializer fetch the latest schema under that subject instead
      // of deriving one from the record type, so that schema must exist and fit the record's
      // fields.
      var serializerConfig = new AvroSerializerConfig
      {

        SubjectNameStrategy = SubjectNameStrategy.Topic,
        AutoRegisterSchemas = false,
        UseLatestVersion = true
      };

      // build session producer:
      _sessionProducer = new ProducerBuilder<string, TelemetrySession>(config)
         .SetKeySerializer(Serializers.Utf8)
      .SetValueSerializer(new AvroSerializer<TelemetrySession>(_schemaRegistry, serializerConfig))
      .Build();

      // build raw snapshot producer:
      _rawSnapshotProducer = new ProducerBuilder<string, TelemetryRawSnapshot>(config)
        .SetKeySerializer(Serializers.Utf8)
        .SetValueSerializer(new AvroSerializer<TelemetryRawSnapshot>(_schemaRegistry, serializerConfig))
        .Build();
    }


    // ---------------------------------------------------------
    // RAW snapshot - Avro 
    // ---------------------------------------------------------
    public async Task ProduceRawSnapshotAsync(string sessionKey, TelemetryRawSnapshot snapshot)
    {
      // Null arguments throw before the try block, so they reach the caller instead of being
      // logged.
      if (sessionKey == null) throw new ArgumentNullException(nameof(sessionKey));
      if (snapshot == null) throw new ArgumentNullException(nameof(snapshot));

      var kafkaMessage = new Message<string, TelemetryRawSnapshot>
      {
        Key = sessionKey,
        Value = snapshot
      };

      try
      {
        // Awaiting ProduceAsync waits for the delivery report, so the logged partition and offset
        // are the ones the broker assigned.
        var result = await _rawSnapshotProducer.ProduceAsync("telemetry.raw", kafkaMessage);
        Logger.LogInformation($"RAW snapshot delivered to {result.Topic}-{result.Partition.Value} @ offset {result.Offset.Value}");
      }
      catch (ProduceException<string, TelemetryRawSnapshot> ex)
      {
        // Delivery failures are logged and not rethrown, so the caller's task completes normally
        // either way.
        Logger.LogError(ex, $"Failed to produce RAW snapshot to topic telemetry.raw / key {sessionKey} - {ex.Error.Reason}");
      }
    }

    public async Task ProduceSessionAsync(string sessionKey, TelemetrySession sessionMeta)
    {
      if (sessionKey == null) throw new ArgumentNullException(nameof(sessionKey));
      if (sessionMeta == null) throw new ArgumentNullException(nameof(sessionMeta));

      var kafkaMessage = new Message<string, TelemetrySession>
      {
        Key = sessionKey,
        Value = sessionMeta
      };

      try
      {
        // Same flow as the raw snapshot path, but on the session producer with its own value
        // serializer.
        var result = await _sessionProducer.ProduceAsync("iracing.telemetry.session", kafkaMessage);
        Logger.LogInformation($"SESSION Avro delivered to {result.Topic}-{result.Partition.Value} @ offset {result.Offset.Value} (status {result.Status})");
      }
      catch (ProduceException<string, TelemetrySession> ex)
      {
        Logger.LogError(ex, $"Failed to produce SESSION Avro to topic iracing.telemetry.session / key {sessionKey} - {ex.Error.Reason}");
      }
    }


    // ---------------------------------------------------------
    // Dispose helper
    // ---------------------------------------------------------
    public void Dispose()
    {
      // Each Flush waits up to 2 s, so disposal can take about 4 s, and returns how many messages
      // are still undelivered. The finally block disposes both producers and the schema registry
      // client even if a flush throws.
      try
      {
        TimeSpan ts = TimeSpan.FromSeconds(2);
        int undelivered = _sessionProducer.Flush(ts) + _rawSnapshotProducer.Flush(ts);
        if (undelivered > 0)
          Logger.LogWarning($"Flush timeout exceeded; {undelivered} Avro messages may have been lost.");
      }
      catch (Exception e)
      {
        Logger.LogWarning(e, "Flush timeout exceeded; some Avro messages may have been lost.");
      }
      finally
      {
        _sessionProducer.Dispose();
        _rawSnapshotProducer.Dispose();
        _schemaRegistry.Dispose();
      }
    }
  }
}
