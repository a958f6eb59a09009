using System;
using System.CodeDom.Compiler;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Lanrenor;
using BelvoVex;
using BelvoVex.Controls;
using BelvoVex.Models;
using BelvoVex.Utils;
using norveRio;

namespace BelvoVex.Windows.Message;

/// <summary>
/// 메시지 창 회원 목록에 바인딩하는 행 한 줄이다.
/// </summary>
public class MessageThreadItem
{
    /// <summary>
    /// 행 배경색 고정 브러시다.
    /// </summary>
    private static readonly Brush _rowRead = frozen(0xF7, 0xF9, 0xFC);         // #F7F9FC

    /// <summary>
    /// 행 문자색 고정 브러시다(안 읽음/읽음).
    /// </summary>
    private static readonly Brush _textUnread = frozen(0x1C, 0x2B, 0x4A);      // #1C2B4A
    /// <summary>
    /// Used when unreadCount is 0.
    /// </summary>
    private static readonly Brush _textRead = frozen(0x8A, 0x99, 0xAE);    // #8A99AE

    /// <summary>
    /// 좌석명 문자색 고정 브러시다(현재 앉은 상태/과거 좌석).
    /// </summary>
    private static readonly Brush _seatNow = frozen(0x1C, 0x2B, 0x4A);         // #1C2B4A
    /// <summary>
    /// Same color as the offline seat label in the chat window header.
    /// </summary>
    private static readonly Brush _seatPast = frozen(0x9D, 0xAE, 0xC4);    // #9DAEC4

    /////
    private static Brush frozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        // Frozen brushes are immutable. One instance is shared by all rows without change
        // tracking.
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// 화면 배경색(안 읽음/읽었을 때)이다.
    /// </summary>
    public Brush rowBackground => isUnread ? Brushes.White : _rowRead;

    /// <summary>
    /// 화면 글색(안 읽음/읽었을 때)이다.
    /// </summary>
    public Brush textForeground => isUnread ? _textUnread : _textRead;

    /// <summary>
    /// 회원 목록에서 보는 계정 _id이다.
    /// </summary>
    public required string accountId { get; init; } = "";

    /// <summary>
    /// 회원 이름이다.
    /// </summary>
    public required string memberText { get; init; } = "";

    /// <summary>
    /// 좌석명이다.
    /// </summary>
    public required string seatText { get; init; } = "";

    /// <summary>
    /// 지금 그 자리에 앉아 있는지다(좌석 글색에 쓴다).
    /// </summary>
    public required bool isSeated { get; init; }

    /// <summary>
    /// 좌석명 글색(지금 앉아 있는 상태는 진하게, 과거 좌석이면 연하게)이다.
    /// </summary>
    public Brush seatForeground => isSeated ? _seatNow : _seatPast;

    /// <summary>
    /// 과거 좌석일 때만 보인다.
    /// </summary>
    public Visibility seatIsPastVisibility => (isSeated == false && seatText.Length > 0 && seatText != "-")
        ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// 마지막 메시지 전체 글이다(말줄임 안 한 원본).
    /// </summary>
    public required string lastTextFull { get; init; } = "";

    /// <summary>
    /// 마지막 메시지 글이다.
    /// </summary>
    public required string lastText { get; init; } = "";

    /// <summary>
    /// 마지막 메시지 전송자 또는 수신자 글이다.
    /// </summary>
    public required string senderText { get; init; } = "";

    /// <summary>
    /// 마지막 메시지 날짜 및 시간 글이다.
    /// </summary>
    public required string sentText { get; init; } = "";

    /// <summary>
    /// 마지막 메시지 경과 글이다.
    /// </summary>
    public required string elapsedText { get; init; } = "";

    /// <summary>
    /// 검색에 쓰는 글이다.
    /// </summary>
    public string searchKey { get; init; } = "";

    /// <summary>
    /// 마지막 메시지 날짜·시간(UTC)이다.
    /// </summary>
    public required DateTime lastAtUtc { get; init; }

    /// <summary>
    /// 상대 목록 행의 번호 배지 글이다(99 초과 시 "99+").
    /// </summary>
    public string unreadText => (unreadCount > 99) ? "99+" : unreadCount.ToString();

    /// <summary>
    /// 상대 목록 행의 번호 배지가 보인다(상대 목록이고 안 읽은 메시지가 있을 때만 보인다).
    /// </summary>
    public Visibility unreadBadgeVisibility => (isThreadMode && unreadCount > 0) ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// "읽기 완료" 글이다. 마지막 메시지를 카운터가 보냈으면 "전송 완료" 표시로 바뀐다.
    /// </summary>
    public string doneText => L.i[isFromCounter ? "Message_SentMark" : "Message_ReadDone"];

    /// <summary>
    /// This drives the badge, the row colors and the confirm/done toggle. Example: 150 shows "99+",
    /// and 0 hides the badge and the confirm mark and shows the done mark. The class raises no
    /// change notifications, so a new count needs a new row object.
    /// </summary>
    public int unreadCount { get; init; }

    /// <summary>
    /// 아직 읽지 않았나다(안 읽힌 글/"읽음 확인" 묶음 표시 기준).
    /// </summary>
    public bool isUnread => unreadCount > 0;

    /// <summary>
    /// 상대 목록 모드인지다(번호 배지 표시 기준).
    /// </summary>
    public bool isThreadMode { get; init; }

    /// <summary>
    /// 마지막 메시지를 카운터가 보냈나다("전송 완료" 표시에 쓴다).
    /// </summary>
    public bool isFromCounter { get; init; }

    /// <summary>
    /// "읽음 확인"이 보인다(안 읽힌 글이 있을 때만).
    /// </summary>
    public Visibility confirmVisibility => isUnread ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// "읽기 완료"가 보인다(모두 읽었을 때만).
    /// </summary>
    public Visibility doneVisibility => isUnread ? Visibility.Collapsed : Visibility.Visible;
}
