using System;
using System.IO;

public static class AccountAccess
{
 public static bool Allowed(ServerUser user) { return AllowedAt(user,DateTime.UtcNow); }
 /// <summary>
 /// Both sides are converted to UTC, so the expiry moment itself already counts as expired.
 /// </summary>
 public static bool AllowedAt(ServerUser user,DateTime utc) { return user != null && user.Active && (!user.AccessUntilUtc.HasValue || user.AccessUntilUtc.Value.ToUniversalTime() > utc.ToUniversalTime()); }
 /// <summary>
 /// Throws when an expiry is set on a "Yönetici" role or equals DateTime.MinValue; a null expiry
 /// always passes, since it means unlimited access.
 /// </summary>
 public static void ValidateStored(ServerUser user) { if (user == null) throw new InvalidDataException("Kullanıcı kaydı eksik."); if (user.AccessUntilUtc.HasValue && (user.Role == "Yönetici" || user.AccessUntilUtc.Value == DateTime.MinValue)) throw new InvalidDataException("Yönetici hesabına süre sınırı atanamaz. Geçici erişimde yetkisi sınırlı bir rol seçin."); }
}
