/*
 * Flat data class for one harness WBS JSON record, mapping each JSON key named in its attribute to
 * one property; it holds no logic.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JalvaTo.Entities;

/// <summary>
/// OC-HARNESS の WBS JSON (harness_*.json、および 00_core 固定名称の harness.json) に対応する
/// エンティティクラスです。
/// <para>
/// JsonPropertyName 属性で JSON の各キー名を指定しています。
/// そのため JsonSerializer の PropertyNamingPolicy (KebabCaseLower 等) を使わず、
/// デフォルトオプションで読み書きした場合に JSON キー名がそのまま反映されます。
/// </para>
/// </summary>
public class HarnessEntity
{
    /// <summary>
    /// A key absent from the JSON leaves the initializer value: false for Checkpoint and an empty
    /// string for every text property, unless the JSON itself holds null.
    /// </summary>
    [JsonPropertyName("checkpoint")]
    public bool Checkpoint { get; set; }

    [JsonPropertyName("ver_from")]
    public string VerFrom { get; set; } = "";

    /// <summary>
    /// The three keyN and keyN_val pairs are separate flat properties rather than a dictionary, so
    /// adding a fourth pair needs a new property pair here.
    /// </summary>
    [JsonPropertyName("key1")]
    public string Key1 { get; set; } = "";

    [JsonPropertyName("key1_val")]
    public string Key1Val { get; set; } = "";

    [JsonPropertyName("key2")]
    public string Key2 { get; set; } = "";

    [JsonPropertyName("key2_val")]
    public string Key2Val { get; set; } = "";

    [JsonPropertyName("key3")]
    public string Key3 { get; set; } = "";

    [JsonPropertyName("key3_val")]
    public string Key3Val { get; set; } = "";

    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("title")]
    public string Title { get; set; } = "";

    [JsonPropertyName("desc")]
    public string Desc { get; set; } = "";

    [JsonPropertyName("skill")]
    public string Skill { get; set; } = "";

    [JsonPropertyName("remark")]
    public string Remark { get; set; } = "";

    [JsonPropertyName("sample")]
    public string Sample { get; set; } = "";

    [JsonPropertyName("practice")]
    public string Practice { get; set; } = "";
}
