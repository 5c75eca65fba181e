/// <summary>
/// Supported defaults to true; Records carries queue snapshots.
/// </summary>
public sealed class EDeliveryServiceInfo{public bool Supported=true;public string[] Providers;public bool CredentialStored;public bool Busy;public EDeliveryRecord[] Records;}
