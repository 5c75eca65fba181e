using System;

public sealed partial class BusinessClient
{
 /// <summary>The business data of the last snapshot the server sent (null before sign-in).</summary>
 public BusinessData Snapshot{get{return Current==null?null:Current.Data;}}
 /// <summary>
 /// Applies the change to a copy of the current data and sends it with op "commit"; the server
 /// stamps and audits it. A refused commit (conflict, role, licence) throws with the server's
 /// message and leaves Current as it was. The note is the caller's name for the change; the
 /// server writes its own audit line for every commit.
 /// </summary>
 public void Update(Action<BusinessData> change,string note)
 {
  if(Current==null)throw new InvalidOperationException("Oturum verisi yok; yeniden giriş yapın.");
  var next=WireJson.Clone(Current.Data);change(next);next.Validate();
  ApiResponse r=Commit(next,Guid.NewGuid().ToString("N"),Current.Revision);
  if(!r.Ok)throw new InvalidOperationException(r.Error);
 }
}
