// Stand-in for the Kafka broker: librdkafka's own mock cluster, started through its C API from the
// librdkafka.redist package. It keeps the messages produced to it while this process runs.
using System.Runtime.InteropServices;
using System.Text;

namespace StubServer;

public static class KafkaMockCluster
{
    private const int RdKafkaProducer = 0;
    private static IntPtr _handle;
    private static IntPtr _cluster;

    public static string? BootstrapServers { get; private set; }

    public static string Start(int brokerCount)
    {
        if (BootstrapServers != null)
            return BootstrapServers;

        var error = new StringBuilder(512);
        _handle = rd_kafka_new(RdKafkaProducer, rd_kafka_conf_new(), error, (UIntPtr)error.Capacity);
        if (_handle == IntPtr.Zero)
            throw new InvalidOperationException("rd_kafka_new failed: " + error);

        _cluster = rd_kafka_mock_cluster_new(_handle, brokerCount);
        if (_cluster == IntPtr.Zero)
            throw new InvalidOperationException("rd_kafka_mock_cluster_new failed");

        // Mock brokers listen on random local ports, unlike a broker's fixed port.
        BootstrapServers = Marshal.PtrToStringAnsi(rd_kafka_mock_cluster_bootstraps(_cluster));
        return BootstrapServers!;
    }

    [DllImport("librdkafka")]
    private static extern IntPtr rd_kafka_conf_new();

    [DllImport("librdkafka")]
    private static extern IntPtr rd_kafka_new(int type, IntPtr conf, StringBuilder errstr, UIntPtr errstrSize);

    [DllImport("librdkafka")]
    private static extern IntPtr rd_kafka_mock_cluster_new(IntPtr rk, int brokerCount);

    [DllImport("librdkafka")]
    private static extern IntPtr rd_kafka_mock_cluster_bootstraps(IntPtr mcluster);
}
