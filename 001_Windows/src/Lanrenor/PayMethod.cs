using System;
using System.Collections.Generic;
using System.Linq;


namespace Lanrenor
{
    // 결제 수단 - 원장(Ledger.method), 주문(ProductOrder.method)에 이 값으로 저장됨
    public enum PayMethod : byte
    {
        None,       // 무료(증정, 결제 없음)
        Cash,       // 현금
        Bank,       // 계좌이체
        Card,       // 카드
        Wallet,     // 포인트(회원 잔액)
        Qr,         // QR 결제(이관 자료)
    }

    public static class PayMethods
    {
        /// <summary>실제 돈이 오간 결제 수단(매출 집계 대상)</summary>
        public static readonly int[] realMethods = { (int)PayMethod.Cash, (int)PayMethod.Bank, (int)PayMethod.Card, (int)PayMethod.Qr };

        /// <summary>좌석 PC 충전 요청에 쓸 수 있는 기본 결제 수단(현금 + 카드)</summary>
        public static readonly PayMethod[] clientDefault = { PayMethod.Cash, PayMethod.Card };

        /// <summary>표시용 결제 수단명</summary>
        public static string getName(PayMethod method)
        {
            return getName(method, (key, fallback) => Localize.t(key, fallback));
        }

        /// <summary>결제 수단명을 주어진 번역(키, 기본 문구)으로 만듦 - 영수증처럼 화면과 다른 언어로 쓸 때</summary>
        public static string getName(PayMethod method, Func<string, string, string> translate)
        {
            switch (method)
            {
                case PayMethod.None: return translate("PayMethod_None", "무료");
                case PayMethod.Cash: return translate("PayMethod_Cash", "현금");
                case PayMethod.Bank: return translate("PayMethod_Bank", "계좌이체");
                case PayMethod.Card: return translate("PayMethod_Card", "카드");
                case PayMethod.Wallet: return translate("PayMethod_Wallet", "포인트");
                case PayMethod.Qr: return translate("PayMethod_Qr", "QR");
            }
            return "";
        }

        public static string getName(int method)
        {
            return method < 0 || method > byte.MaxValue ? "" : getName((PayMethod)method);
        }

        /// <summary>카운터에서 받을 수 있는 결제 수단인지. allowWallet이면 포인트도 허용</summary>
        public static bool isSelectable(PayMethod method, bool allowWallet = true)
        {
            return realMethods.Contains((int)method) || (allowWallet && method == PayMethod.Wallet);
        }

        /// <summary>좌석 PC용 결제 수단 목록을 정리(알려진 수단만, 번호순, 중복 없음). 현금·계좌·카드가 하나도 없으면 기본값</summary>
        public static PayMethod[] normalizeClient(IEnumerable<int>? methods, PayMethod[] fallback)
        {
            if (methods == null) return fallback.ToArray();
            PayMethod[] result = methods
                .Where(i => i == (int)PayMethod.Cash || i == (int)PayMethod.Bank || i == (int)PayMethod.Card || i == (int)PayMethod.Wallet)
                .Distinct()
                .OrderBy(i => i)
                .Select(i => (PayMethod)i)
                .ToArray();
            return result.Any(i => i != PayMethod.Wallet) ? result : fallback.ToArray();
        }

        /// <summary>설정 변경 기록용 비트 마스크(비트 = 결제 수단 번호)</summary>
        public static long toMask(IEnumerable<PayMethod>? methods)
        {
            long mask = 0;
            if (methods == null) return mask;
            foreach (PayMethod i in methods) mask |= 1L << (int)i;
            return mask;
        }

        public static PayMethod[] fromMask(long mask)
        {
            var result = new List<PayMethod>();
            for (int i = 0; i < 64 && i <= byte.MaxValue; i++)
            {
                if ((mask & (1L << i)) != 0) result.Add((PayMethod)i);
            }
            return result.ToArray();
        }
    }
}
