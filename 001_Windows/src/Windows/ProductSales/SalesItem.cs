using System;
using System.Windows;
using BelvoVex.Models;
using Lanrenor = BelvoVex.Global;

namespace BelvoVex.Windows.ProductSales {
  /// <summary>
  /// UI에서 사용되는 판매 항목 모델(주문 1건 = 목록 1행).
  /// </summary>
  public class SalesItem {
    /// <summary>원본 ProductOrder(상세 다이얼로그 등에 전달).</summary>
    public BelvoVex.Models.ProductOrder source { get; init; }
    /// <summary>UI를 위한 날짜 텍스트.</summary>
    public string dateText { get; init; } = "";
    /// <summary>UI를 위한 시간 텍스트.</summary>
    public string timeText { get; init; } = "";
    /// <summary>UI를 위한 좌석 텍스트.</summary>
    public string seatText { get; init; } = "";
    /// <summary>"상품명 xq (옵션명)" 줄들을 줄바꿈으로 묶은 표시용 텍스트.</summary>
    public string linesText { get; init; } = "";
    /// <summary>결제 방법 텍스트("현금"/"포인트"/"무료").</summary>
    public string methodText { get; init; } = "";
    /// <summary>결제 방법 표시 여부.</summary>
    public Visibility methodVisibility { get; init; }
    /// <summary>회원 표시("{이름}({아이디})" 또는 비회원 표시).</summary>
    public string memberText { get; init; } = "";
    /// <summary>표시용 총액.</summary>
    public string totalText { get; init; } = "";
    /// <summary>정산서 재출력 이력이 있으면 "N회" — 없으면 빈 문자열.</summary>
    public string printedText { get; init; } = "";
    /// <summary>재출력 이력 툴팁("2026-06-26 15:02 (이관·직원이름)").</summary>
    public string printedTip { get; init; } = "";
    public bool isReprint => printedText.Length > 0;
    public Visibility printedVisibility => isReprint ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>판매 종류 표시("판매"/"자리이동"/"양도") — 표시 전용.</summary>
    public string kindText { get; init; } = "";
    /// <summary>판매 종류 이름.</summary>
    public string kindName { get; init; } = "";
    /// <summary>판매 종류 배지 배경 — 중립 슬레이트.</summary>
    public string kindBackground { get; init; } = "#E8EEF8";
    /// <summary>판매 종류 배지 글자색(중립).</summary>
    public string kindForeground { get; init; } = "#3D5478";
    public Visibility kindVisibility => kindText.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>직원 표시.</summary>
    public string handlerText { get; init; } = "";
    /// <summary>배지 배경 — 셀 바탕색과 같게(Transparent). Style.Setter Value가 bool이면
    /// XAML 문자열이 BooleanConverter로 잡혀 터지므로 코드 문자열로 지정.</summary>
    public string handlerBackground { get; init; } = "Transparent";
    /// <summary>배지 글자색 — 네이비.</summary>
    public string handlerForeground { get; init; } = "#1C2B4A";
    /// <summary>실행자 부가정보.</summary>
    public string handlerSubText { get; init; } = "";
    /// <summary>접수 직원으로 폴백됐으면 표시하는 부가정보("({성명})", 개인정보라 마스킹) — 평소 비움.</summary>
    public string lastSubText { get; init; } = "";
    public Visibility handlerSubVisibility => handlerSubText.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    public Visibility lastSubVisibility => lastSubText.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>최종 상태("현재 상태" 열) — 관리자 측 처리(이동/양도/증정/결제구분 변경·판매 접수) 한마디. 평소 비움.</summary>
    public string lastText { get; init; } = "";
    public Visibility cancelVisibility { get; init; } = Visibility.Collapsed;
    /// <summary>결제구분 변경 이력 표식("결제변경") — 없으면 숨김.</summary>
    public Visibility methodChangeVisibility { get; init; } = Visibility.Collapsed;
    /// <summary>기타사유("비고" 열). ProductOrder.note 원문. 평소 비움.</summary>
    public string noteText { get; init; } = "";
    public Visibility noteVisibility => noteText.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>사유 행 표시 여부 — 결제변경/증정/자리이동/양도/(기타) 처리 사유 통합 행.</summary>
    public Visibility reasonVisibility => reasonText.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>처리 사유 행 표시문 — 부가 이력 중 사용자가 한 말을 담은 항목의 내용만 줄바꿈으로 모은다.</summary>
    public string reasonText { get; init; } = "";
    /// <summary>처리 시각 — 처리 상태를 냈을 때만. 평소 비움.</summary>
    public Nullable<DateTime> lastAt { get; init; }
    /// <summary>판매 시각(접수 시각) — 정렬 키(문자열 시간은 비교가 틀리므로 DateTime으로 보관).</summary>
    public DateTime orderedAt { get; init; }
    /// <summary>주문서에 증정이 1건이라도 있는지(선물하기 포함) — 기간 필터 "증정 포함".</summary>
    public bool isGift { get; init; }
    /// <summary>"N팩 제공" 콤보에서 증정으로 들어온 품목 포함 — 기간 필터 "콤보 증정 포함".</summary>
    public bool isComboGift { get; init; }
    /// <summary>고객 본인이 한 처리 포함 — 기간 필터 "고객처리 포함".</summary>
    public bool isCustomerCancel { get; init; }
    /// <summary>회원 로그인 ID(비회원이면 null) — 마지막 회원 판매 현황 정렬용.</summary>
    public string? loginId { get; init; }
    /// <summary>접수 직원 ID — 직원 필터용(비면 null).</summary>
    public string? staffId { get; init; }
  }

  /// <summary>
  /// 판매 항목 파일 내보내기 전용 행.
  /// </summary>
  public sealed record SalesExportRow(SalesItem order, ProductOrderLine line, long amount);
}
