namespace EPSyncTools.Core.Models;

/// <summary>
/// 统一音乐曲目模型，用于网页端和 Android 移动端的双向音乐同步。
///
/// 该模型刻意保持为纯数据结构：不依赖任何 UI、系统音频或 iTunes 类型，
/// 可在 Windows 和 Android 两端分别定义同名 C# record 后以 JSON 形式互传。
///
/// 同步比对策略（两个触发条件互不冲突，由同步引擎各司其职）：
///
/// - 应用启动时：按 <see cref="RelativePath"/> 归一化匹配。
///   双方只需相对路径一致即视为同一首歌（真实文件名最可靠，元数据是用户可改的标签）。
///   匹配成功后再额外判定是否需要更新元数据（Title/Artist/Album 不同）。
///
/// - 行点击时：弹出同步菜单，用户选择后执行：
///   - 删除相对路径下最近的同名曲目，然后重新上传，生成一首完全新的曲目。
///   - 不做任何云端比对或拉取移动端曲目的操作。
///   - 移动端收到上传后按新曲目写入本地为一首新歌，并保持移动端目录结构一致。
///
/// - 跨端一致原则：
///   - 移动端曲目在完成所有可能用到的元数据之前不得返回给 Windows 端。
///   - 移动端应维持其目录结构与 Windows 端一致，但前提是该曲目的所有元数据已部署完毕。
/// </summary>
public sealed record MusicTrack
{
    /// <summary>
    /// 音乐曲目全局唯一标识符。
    /// 格式为 UUID（如 "a1b2c3d4-e5f6-7890-abcd-ef1234567890"），
    /// 由生成端（Windows 或 Android）在创建记录时分配。
    /// 同步比对时依据 RelativePath 匹配，不依赖此 ID；此 ID 仅用于上传后云端建立曲目身份。
    /// </summary>
    public required string Id { get; init; } = string.Empty;

    /// <summary>
    /// 曲目标题，来源于音频文件的内嵌元数据标签（ID3 / FLAC Vorbis Comment / M4A iTunes Tag 等）。
    /// 若元数据缺失则显示为文件名（不含扩展名）。
    /// 元数据可能被用户编辑，因此不作为比对依据，仅用于界面显示。
    /// </summary>
    public required string Title { get; init; } = string.Empty;

    /// <summary>
    /// 艺术家 / 创作者。
    /// 若元数据缺失则显示为 "未知艺术家"（对应 UI 资源键 Track_UnknownArtist）。
    /// 元数据可能被用户编辑，仅用于界面显示和元数据更新推送。
    /// </summary>
    public required string Artist { get; init; } = string.Empty;

    /// <summary>
    /// 专辑标题。来自文件元数据的「专辑」标签。
    /// 可能为空字符串，界面上显示为空白，不做特殊处理。
    /// </summary>
    public required string Album { get; init; } = string.Empty;

    /// <summary>
    /// 文件系统绝对路径（含文件名）。
    ///
    /// - Windows 端：C:\Users\xxx\Music\iTunes\iTunes Music\Artist\Album\track.m4a
    /// - Android 端：/storage/emulated/0/Music/Artist/Album/track.mp3
    ///
    /// 仅用于从本地读取文件（上传、分享、属性查看）。
    /// 跨设备同步比对不依赖此路径，而是依赖 <see cref="RelativePath"/>。
    /// </summary>
    public required string FilePath { get; init; } = string.Empty;

    /// <summary>
    /// 相对于音乐库根目录的路径，使用正斜杠 "/" 分隔（所有平台一致，不依赖操作系统差异）。
    ///
    /// 例如：
    /// - Windows C:\Users\xxx\Music\iTunes\iTunes Music\Artist\Album\track.m4a
    ///   → "Artist/Album/track.m4a"
    /// - Android /storage/emulated/0/Music/Artist/Album/track.mp3
    ///   → "Artist/Album/track.mp3"
    ///
    /// 这是跨设备同步比对的唯一主键。Android 端必须维持相同的目录结构和文件名
    /// （大小写、扩展名完全相同），否则匹配失败，移动端上传时需保证不改动原始文件名。
    /// </summary>
    public required string RelativePath { get; init; } = string.Empty;

    /// <summary>
    /// 文件大小（字节）。来自文件系统（Windows: FileInfo.Length, Android: File.length()）。
    /// 跨端大小一致是 "大小 + 文件名" 兜底比对策略的第二个条件。
    /// </summary>
    public required long FileSize { get; init; }

    /// <summary>
    /// 曲目播放时长（秒），来自文件内嵌元数据或解码后的实际采样数。
    /// 同样用于兜底比对（文件名匹配且大小一致 → 判定为同一曲目）。
    /// </summary>
    public required double DurationSeconds { get; init; }

    /// <summary>
    /// 文件格式标识，小写、不含点号。支持的值：mp3 | m4a | wav | flac | aac | ogg | opus。
    ///
    /// - Windows 端：MediaFileManager.SupportedExtensions 中定义的扩展名。
    /// - Android 端：自行构建时与 Windows 端保持一致。
    ///
    /// 当前版本跨端互传时保留原始文件格式，不做任何有损转码。
    /// </summary>
    public required string Format { get; init; } = string.Empty;

    /// <summary>
    /// 音频比特率（kbps），典型值：128 / 192 / 256 / 320（有损格式）  
    /// 或完全无损（FLAC / WAV 用特殊值 0 表示）。
    /// 当前版本仅用于信息展示、上传进度预估，不参与比对判定。
    /// </summary>
    public required int BitRate { get; init; }

    /// <summary>
    /// 文件内容的 SHA256 哈希值（十六进制小写字符串）。
    /// </summary>
    public required string FileHash { get; init; } = string.Empty;
}
