/*
 * Lists and saves the extra charges attached to a clinic session. Reading is open to roles that
 * can correct booking money, and to therapist roles only for sessions linked to them. Writes run
 * inside the offline service's transaction and the write gate. They require a completed session
 * and a valid title and amount, and check the row version on edits. The row then goes to
 * SaveAndQueueAsync as a Create, Update or Delete.
 */
using ClinicManager.Core.Interfaces;
using ClinicManager.Core.Models;
using ClinicManager.Core.Sync;
using ClinicManager.Core.Time;
using ClinicManager.Data;
using Microsoft.EntityFrameworkCore;
namespace ClinicManager.Services;
public sealed class SessionExtraChargeService {
 private readonly IDbContextFactory<ClinicDbContext> factory;private readonly IOfflineFirstService offline;private readonly IAuthService auth;private readonly IDbWriteGate writeGate;
 public SessionExtraChargeService(IDbContextFactory<ClinicDbContext> factory,IOfflineFirstService offline,IAuthService auth,IDbWriteGate gate){this.factory=factory;this.offline=offline;this.auth=auth;writeGate=gate;}
 public async Task<List<SessionExtraCharge>> ListAsync(int sessionId){
  using var db=factory.CreateDbContext();
  var session=await db.Sessions.FirstOrDefaultAsync(s=>s.Id==sessionId && !s.IsDeleted)
   ?? throw new InvalidOperationException("جلسه یافت نشد.");
  var role=auth.GetCurrentUser()?.Role ?? "";
  if(!RoleAccess.CanCorrectBookingMoney(role) && !RoleAccess.IsTherapistRole(role)) throw new UnauthorizedAccessException("دسترسی به خدمات جلسه مجاز نیست.");
  if(RoleAccess.IsTherapistRole(role)){
   var userId=auth.GetCurrentUser()?.Id;
   bool ownsSession=await db.Therapists.AnyAsync(t=>t.Id==session.TherapistId && t.UserId==userId);
   // A therapist who does not own the session can still view it if a non-deleted payment on it
   // names their therapist record as second therapist.
   bool paidSecond=await db.Payments.AnyAsync(p=>!p.IsDeleted && p.SessionId==session.Id
    && p.SecondTherapistId!=null && db.Therapists.Where(t=>t.Id==p.SecondTherapistId && t.UserId==userId).Any());
   if(!ownsSession && !paidSecond)throw new UnauthorizedAccessException("فقط خدمات جلسه خودتان قابل مشاهده است.");
  }
  return await db.SessionExtraCharges.Where(e=>e.SessionId==sessionId && !e.IsDeleted).OrderBy(e=>e.Id).ToListAsync();
 }
 public async Task<SessionExtraCharge> SaveAsync(int sessionId,string title,decimal amount,int? id=null,
  int? expectedVersion=null,bool delete=false,Guid? operationId=null){SessionExtraCharge? saved=null;
  // The value of saved is set inside the lambda, so the return below relies on
  // RunInTransactionAsync having awaited it.
  await offline.RunInTransactionAsync(async()=>saved=await writeGate.RunAsync(()=>SaveInsideTransactionAsync(sessionId,title,amount,id,expectedVersion,delete,operationId)));
  return saved!;}
 /// <summary>
 /// Each draft is saved with its LocalId as the operation id, so sending the same drafts again
 /// returns the stored rows instead of adding duplicates.
 /// </summary>
 public Task SaveDraftAsync(int sessionId,IEnumerable<SessionExtraCharge> drafts)=>offline.RunInTransactionAsync(async()=>{
  foreach(var draft in drafts)await SaveAsync(sessionId,draft.Title,draft.Amount,operationId:draft.LocalId);});
 private async Task<SessionExtraCharge> SaveInsideTransactionAsync(int sessionId,string title,decimal amount,
  int? id,int? expectedVersion,bool delete,Guid? operationId){
  var user=auth.GetCurrentUser();
  if(!RoleAccess.CanCorrectBookingMoney(user?.Role ?? ""))throw new UnauthorizedAccessException("خدمات اضافه فقط برای مدیر و مسئول پذیرش قابل تغییر است.");
  title=(title ?? "").Trim();
  // Deletes skip this check. Otherwise the amount must be a whole number from 1 to
  // 99,999,999,999,999: 1500 passes, while 1500.5 and 0 throw.
  if(!delete && (title.Length is 0 or>200 || amount<=0 || amount>99_999_999_999_999m || amount!=decimal.Truncate(amount)))
   throw new ArgumentException("نام خدمت و مبلغ مثبت به تومان را وارد کنید.");
  using var db=factory.CreateDbContext();
  var session=await db.Sessions.FirstOrDefaultAsync(s=>s.Id==sessionId && !s.IsDeleted);
  if(session is null || session.Status!="completed")
   throw new InvalidOperationException("خدمات اضافه فقط برای جلسه تکمیل شده ثبت می‌شود.");
  var clinic=await db.Clinics.FirstOrDefaultAsync(c=>!c.IsDeleted)
   ?? throw new InvalidOperationException("اطلاعات کلینیک یافت نشد.");
  // On a create with an operation id, a stored row with the same LocalId is returned as is. It
  // throws instead if that row differs in session, title or amount, or is deleted.
  if(!id.HasValue && operationId.HasValue){
   var replay=await db.SessionExtraCharges.AsNoTracking().FirstOrDefaultAsync(e=>e.LocalId==operationId);
   if(replay!=null){
    if(replay.SessionId!=sessionId || replay.Title!=title || replay.Amount!=amount || replay.IsDeleted)
     throw new InvalidOperationException("شناسه این ثبت قبلا استفاده شده است.");
    return replay;
   }
  }
  var row=id.HasValue
   ?await db.SessionExtraCharges.AsNoTracking().FirstOrDefaultAsync(e=>e.Id==id && e.SessionId==sessionId && !e.IsDeleted)
   :null;
  // Edits and deletes need expectedVersion to match the stored Version, otherwise the caller must
  // reload.
  if(id.HasValue&&(row is null||row.Version!=expectedVersion))throw new InvalidOperationException("این خدمت تغییر کرده است؛ صفحه را تازه کنید.");
  if(row is null){row=new SessionExtraCharge{ClinicId=clinic.Id,SessionId=sessionId};row.CreatedById=user?.Id;row.CreatedAt=ClinicClock.Now;
   row.LocalId=operationId ?? Guid.NewGuid();}
  // A delete keeps the stored title and amount and only sets the flag and timestamp.
  row.Title=delete?row.Title:title;row.Amount=delete?row.Amount:amount;row.IsDeleted=delete;row.UpdatedAt=ClinicClock.Now;
  // Delete takes priority; otherwise a given id means Update and no id means Create.
  return await offline.SaveAndQueueAsync(row,delete?OperationType.Delete:id.HasValue?OperationType.Update:OperationType.Create);
 }
}
