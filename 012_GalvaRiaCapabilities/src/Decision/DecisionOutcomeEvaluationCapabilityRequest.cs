using System.Text.Json.Serialization;

namespace GalvaRia.Capabilities.Decision;

/// <summary>
/// KERNEL이 제출한 결정 결과 평가 요청 본문입니다.
/// </summary>
public sealed class DecisionOutcomeEvaluationCapabilityRequest
{
    /// <summary>요청 schema 식별자입니다.</summary>
    public string Schema { get; set; } = string.Empty;
    /// <summary>평가 대상 결정의 식별자입니다.</summary>
    [JsonPropertyName("decision_id")]
    public string DecisionId { get; set; } = string.Empty;
    /// <summary>실행 단위 식별자입니다.</summary>
    [JsonPropertyName("scope_id")]
    public string ScopeId { get; set; } = string.Empty;
    /// <summary>예측을 만든 producer의 식별자입니다.</summary>
    [JsonPropertyName("producer_id")]
    public string ProducerId { get; set; } = string.Empty;
    /// <summary>평가 입력 종류입니다.</summary>
    public string Kind { get; set; } = string.Empty;
    /// <summary>원본 예측 이벤트의 기록 시각 Unix milliseconds입니다.</summary>
    [JsonPropertyName("created_at_ms")]
    public long CreatedAtMs { get; set; }
    /// <summary>원본 예측 이벤트의 검증 기한 Unix milliseconds입니다.</summary>
    [JsonPropertyName("due_at_ms")]
    public long DueAtMs { get; set; }
    /// <summary>시장 표시 평가에 필요한 입력입니다.</summary>
    public DecisionMarketMarkPayload? Payload { get; set; }
}

/// <summary>market_mark 평가 입력 자료입니다.</summary>
public sealed class DecisionMarketMarkPayload
{
    /// <summary>입력 payload의 schema 식별자입니다.</summary>
    public string Schema { get; set; } = string.Empty;
    /// <summary>시장 종목 식별자입니다.</summary>
    public DecisionMarketMarkInstrument? Instrument { get; set; }
    /// <summary>예측 건의 진입 제안입니다.</summary>
    public DecisionMarketMarkProposal? Proposal { get; set; }
    /// <summary>예측 결과입니다.</summary>
    public DecisionMarketMarkPrediction? Prediction { get; set; }
}

/// <summary>평가 대상 시장 종목 식별입니다.</summary>
public sealed class DecisionMarketMarkInstrument
{
    /// <summary>거래 식별 코드입니다.</summary>
    public string Code { get; set; } = string.Empty;
    /// <summary>거래장 식별자입니다.</summary>
    public string Market { get; set; } = string.Empty;
}

/// <summary>진입 제안 중 매매 방향과 기준가입니다.</summary>
public sealed class DecisionMarketMarkProposal
{
    /// <summary>매매 방향입니다.</summary>
    public string Side { get; set; } = string.Empty;
    /// <summary>10진수 문자열 기준가입니다.</summary>
    [JsonPropertyName("entry_price")]
    public string EntryPrice { get; set; } = string.Empty;
}

/// <summary>예측 결과의 기대 수익 표현입니다.</summary>
public sealed class DecisionMarketMarkPrediction
{
    /// <summary>기록된 예측의 기대 수익률입니다.</summary>
    [JsonPropertyName("expected_return")]
    public string ExpectedReturn { get; set; } = string.Empty;
}
