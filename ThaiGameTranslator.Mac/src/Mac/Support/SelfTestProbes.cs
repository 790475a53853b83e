namespace ThaiGameTranslator.Mac.Support;

/// <summary>Service key the shell self-test registers a fake under; nothing else registers it.</summary>
internal interface ISelfTestProbe
{
    Task<string> DescribeAsync(string path, CancellationToken ct);
}

/// <summary>Service key that is never registered, so the registry must answer null for it.</summary>
internal interface INeverRegistered
{
}
