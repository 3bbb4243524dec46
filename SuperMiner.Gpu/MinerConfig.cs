using System.Text.RegularExpressions;

namespace SuperMiner.Gpu;

/// <summary>
/// One mining session as the window sets it up: the pool, the payout wallet and the cards, each
/// card logging in as its own worker.
/// </summary>
public sealed class MinerConfig
{
    public string Host { get; set; } = "";
    public int Port { get; set; }
    public bool Tls { get; set; } = true;
    public string Wallet { get; set; } = "";
    public string Worker { get; set; } = "";
    public int DutyPercent { get; set; } = 100;
    /// <summary>
    /// Hex SHA-256 of the pool certificate's DER bytes; null trusts only a certificate without
    /// policy errors.
    /// </summary>
    public string? CertificateSha256 { get; set; }
    public int[] Devices { get; set; } = [];
    public IReadOnlyDictionary<int, string> WorkerIds { get; set; } = new Dictionary<int, string>();

    /// <summary>
    /// Throws on the first setting that the pool would refuse or the worker cannot use.
    /// </summary>
    public void Validate()
    {
        if (!Regex.IsMatch(Worker, @"\A[A-Za-z0-9_-]{1,50}\z"))
            throw new ArgumentException("矿工名称需为 1–50 位字母、数字、横线或下划线。");
        if (string.IsNullOrWhiteSpace(Wallet))
            throw new ArgumentException("请填写钱包地址。");
        if (CertificateSha256 != null && !Regex.IsMatch(CertificateSha256, @"\A[0-9A-Fa-f]{64}\z"))
            throw new ArgumentException("证书指纹需为 64 位十六进制。");
        if (Port is < 1 or > 65535)
            throw new ArgumentException("端口需为 1–65535。");
        if (DutyPercent is < 1 or > 100)
            throw new ArgumentException("GPU 工作占比需为 1–100。");
    }

    /// <summary>
    /// The pool login of one card: the worker name and that card's stable suffix.
    /// </summary>
    public string Username(int index) => Worker + "." + WorkerIds[index];
}
