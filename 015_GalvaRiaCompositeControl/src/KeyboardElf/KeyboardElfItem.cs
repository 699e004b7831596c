/*
 * Holds one keyboard-search candidate (a security, a function or a block) and derives its display
 * strings from the stored fields. The settable fields are filled by the constructors or by
 * KeyboardElfPresentation. Its Normalize back-fills Code, Market, Security, DisplayCode, Name,
 * ProductClass, Category and IsMainContract. The computed properties CodeText, PrimaryText,
 * TypeTagText, AuxiliaryTagText and DisplayText read those fields on every access and cache
 * nothing. For securities, the tag text comes from Market through a two-stage lookup.
 */
using System;
using System.Collections.Generic;

using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Util;

namespace GalvaRia.CompositeControl.KeyboardElf
{
    public class KeyboardElfItem
    {
        public KeyboardElfCandidateKind Kind { get; set; }

        public string ActionId { get; set; }
        = String.Empty;

        public IReadOnlyList<string> PreviousNames { get; set; }
        = Array.Empty<string>();

        public IReadOnlyList<string> CurrentNameVariants { get; set; }
        = Array.Empty<string>();

        public bool IsCurrentNameVerified { get; set; }

        /// <summary>
        /// Set when a search hit matched a former name; when it is non-blank it takes precedence
        /// over Name in PrimaryText.
        /// </summary>
        public string MatchedPreviousName { get; set; }

        public ProductClass ProductClass { get; set; }

        public Code Code { get; set; }
        = Code.BadCode;

        public string DisplayCode { get; set; }
        = String.Empty;

        /// <summary>
        /// Only security candidates show a code. A non-blank DisplayCode wins over Code, so the
        /// shown code can differ from Code.ToString().
        /// </summary>
        public string CodeText
        {
            get
            {
                if (Kind != KeyboardElfCandidateKind.Security)
                    return String.Empty;

                if (!String.IsNullOrWhiteSpace(DisplayCode))
                    return DisplayCode;

                return Code.ToString();
            }
        }

        public string Name { get; set; }
        = String.Empty;

        /// <summary>
        /// Fallback chain: matched former name with a suffix, then Name, then DisplayCode, then
        /// Code.ToString(). Example: Name "" and DisplayCode "600000" give "600000".
        /// </summary>
        public string PrimaryText
        {
            get
            {
                if (!String.IsNullOrWhiteSpace(MatchedPreviousName))
                    return $"{MatchedPreviousName}（旧名）";

                if (!String.IsNullOrWhiteSpace(Name))
                    return Name;

                if (!String.IsNullOrWhiteSpace(DisplayCode))
                    return DisplayCode;

                return Code.ToString();
            }
        }

        public string Pinyin { get; set; }
        = String.Empty;

        public string AllPinyin { get; set; }
        = String.Empty;

        public Market Market { get; set; }
        = Market.BadMarket;

        public Security Security { get; set; }
        = Security.BadSecurity;

        public KeyboardElfTabKind Category { get; set; }
        = KeyboardElfTabKind.Other;

        /// <summary>
        /// Function and Block kinds get fixed tags whatever their Category. Other kinds map
        /// Category, with Securities resolved per market; Stock, Etf or All give an empty string.
        /// </summary>
        public string TypeTagText
        {
            get
            {
                if (Kind == KeyboardElfCandidateKind.Function)
                    return "功能";

                if (Kind == KeyboardElfCandidateKind.Block)
                    return "板块";

                return Category switch
                {
                    KeyboardElfTabKind.Futures => "期货",
                    KeyboardElfTabKind.Options => "期权",
                    KeyboardElfTabKind.Arbitrage => "套利",
                    KeyboardElfTabKind.Overseas => "外盘",
                    KeyboardElfTabKind.ForeignExchange => "外汇",
                    KeyboardElfTabKind.Securities => ResolveSecuritiesTagText(Market),
                    KeyboardElfTabKind.Other => "其他",
                    _ => String.Empty
                };
            }
        }

        public string AuxiliaryTagText
        {
            get
            {
                if (!IsMainContract)
                    return String.Empty;

                return "主";
            }
        }

        /// <summary>
        /// For non-security kinds CodeText is empty, so the result starts with a space.
        /// </summary>
        public string DisplayText => CodeText + " " + PrimaryText;

        public bool IsMainContract { get; set; }

        public bool IsFavorite { get; set; }

        public KeyboardElfMatchField MatchField { get; set; }

        public int MatchScore { get; set; }

        /// <summary>
        /// A null or bad market falls back to the generic securities tag. Otherwise the
        /// exact-market table is tried before the broader family checks, so a market in both gets
        /// the specific tag.
        /// </summary>
        private static string ResolveSecuritiesTagText(Market market)
        {
            if (Market.IsNullOrBad(market))
                return "证券";

            var directTagText = ResolveDirectSecuritiesTagText(market);
            if (!String.IsNullOrWhiteSpace(directTagText))
                return directTagText;

            if (market.IsOneOfNewThree())
                return "新三板";

            if (market.IsOneOfHongkong())
            {
                // Within the Hong Kong family only the index market gets the index tag; every
                // other Hong Kong market is tagged as stocks.
                return market == Markets.HongkongIndex
                    ? "港指"
                    : "港股";
            }

            if (market.IsOneOfUsa())
            {
                return market == Markets.UsaIndex
                    ? "美指"
                    : "美股";
            }

            if (market == Markets.UKQBYG)
                return "英股";

            return "证券";
        }

        /// <summary>
        /// Returns an empty string when no exact market matches, and the caller treats that as a
        /// signal to keep checking market families.
        /// </summary>
        private static string ResolveDirectSecuritiesTagText(Market market)
        {
            if (market == Markets.ShanghaiStockA
                || market == Markets.ShanghaiRisk
                || market == Markets.QuitArrange
                || market == Markets.ShanghaiCDR)
            {
                return "沪A";
            }

            if (market == Markets.ShenzhenStockA || market == Markets.ShenzhenCDR)
                return "深A";

            if (market == Markets.ShanghaiStockB)
                return "沪B";

            if (market == Markets.ShenzhenStockB)
                return "深B";

            if (market == Markets.ShanghaiFund)
                return "沪基";

            if (market == Markets.ShenzhenFund)
                return "深基";

            if (market == Markets.ShanghaiBond)
                return "沪债";

            if (market == Markets.ShenzhenBond)
                return "深债";

            if (market == Markets.ShanghaiIndex || market == Markets.UZZI)
                return "沪指";

            if (market == Markets.ShenzhenIndex)
                return "深指";

            if (market == Markets.USTM)
                return "北证";

            return String.Empty;
        }

        public KeyboardElfItem()
        {
        }

        /// <summary>
        /// Copies Code and Market out of the security and seeds DisplayCode from the code. Category
        /// and ProductClass stay at their defaults until Normalize runs.
        /// </summary>
        public KeyboardElfItem(Security security, string name, string pinyin = "")
        {
            Security = security;
            Code = security.Code;
            Market = security.Market;
            Name = name;
            Pinyin = pinyin;
            DisplayCode = security.Code.ToString();
        }
    }
}
