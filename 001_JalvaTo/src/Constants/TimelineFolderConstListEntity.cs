/*
 * Defines the CONST003 Timeline folder list with the fixed keys draft, ready, done and abort.
 */
using JalvaTo.Entities;
namespace JalvaTo.Constants;

/// <summary>
/// タイムラインフォルダの内部実装。
/// TimelineInputFolderOptions: draft/ready=true, done/abort=false
/// </summary>
public class TimelineFolderConstListEntity : ConstListEntity
{
    public override string ConstId => "CONST003";

    /// <summary>
    /// flg1 marks the folders that Kbns.TimelineInputFolderOptions returns; done and abort leave it
    /// unset.
    /// </summary>
    public override List<ConstOptionEntity> Options { get; } = new()
    {
        new ConstOptionEntity { ConstId = "CONST003", Key = "draft", flg1 = true },
        new ConstOptionEntity { ConstId = "CONST003", Key = "ready", flg1 = true },
        new ConstOptionEntity { ConstId = "CONST003", Key = "done" },
        new ConstOptionEntity { ConstId = "CONST003", Key = "abort" },
    };
}
