/*
 * Picks a font size, wrap width and line count for a notification message by laying it out in
 * throwaway WPF TextBlocks. CalculateOptimalTypography clamps its inputs, takes a readable floor
 * and ceiling from the window height, and binary-searches half-point sizes for the largest one
 * that fits the space and a comfort ceiling set by line count. For results of two or more lines it
 * then scans somewhat smaller sizes and narrower wrap widths, and keeps the layout that
 * ScoreCandidateLayout penalises least. Scoring rebuilds approximate break positions by measuring
 * growing prefixes, and it penalises breaks inside brackets, split two-character words and very
 * short last lines. If no size fits, the floor size is used, and auto-scroll is flagged when the
 * text overflows.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace AlreLix.Client.Services;

/// <summary>
/// Centralized engine for computing optimal typography (Font Size, Wrapped Width, Scrolling) 
/// to maximize notification display space and aesthetics without clipping text.
/// </summary>
public static class NotificationLayoutEngine
{
    /// <summary>
    /// 统一的行高比例系数（1.25倍），应用于所有布局计算和UI控件。
    /// 保证布局测量引擎得出的每一行物理高，正好与UI控制器行高一致，
    /// 杜绝任何浮点累加误差引起的残余遮挡。
    /// </summary>
    public const double LineHeightRatio = 1.25;

    /// <summary>
    /// Computes the proportional minimum font floor (readability guarantee for distant students).
    /// </summary>
    public static double GetMinFontSize(double windowHeight)
    {
        // Picks the floor by window-height band: 800 gives 36, 1200 gives 42 and 2160 gives 64. A
        // height that is NaN or not positive falls back to the smallest floor.
        if (double.IsNaN(windowHeight) || windowHeight <= 0) return 36;
        if (windowHeight >= 1800) return 64;
        if (windowHeight >= 1000) return 42;
        return 36;
    }

    /// <summary>
    /// Computes the maximum font size ceiling (capped at 20% of screen height and 240px).
    /// </summary>
    public static double GetMaxFontSize(double windowHeight)
    {
        // An invalid height is treated as 800, which gives 160 before the clamp.
        if (double.IsNaN(windowHeight) || windowHeight <= 0) windowHeight = 800;
        // Takes 20% of the height, rounded, and holds it in 72..240. For example, 1080 gives 216,
        // 300 gives 60 (raised to 72), and 1440 gives 288 (cut to 240).
        return Math.Clamp(Math.Round(windowHeight * 0.20), 72, 240);
    }

    /// <summary>
    /// 算法驱动的方桩舒适倾性大字（Algorithm-Driven Comfortable Aesthetics Ceiling）：
    /// 根据屏幕的实际短边比例、可拉伸面积及文案排版安全候选集，精确计算出均衡且安全溢出的自动绑定大字天花板。
    /// 作为全局引擎优先应用的排版高度阻隔，防止生成畸形的、占满横向的溢出字样，充分利用上下空间。
    /// </summary>
    public static double GetComfortMaxFontSize(int lineCount, double effectiveAvailWidth, double windowHeight, double minFontSize, double maxFontSize)
    {
        // Each branch takes the smaller of a height-based limit and a width-based limit. Both
        // factors shrink as the line count grows, so more lines mean a lower ceiling.
        double safeMaxSize;
        // 单行放大系数更高（0.19h）：单行文案无需承载多行纵向间距，横向阻断即足够，
        // 纯数字 / 数字+刻度 等短文案也能达到与长文案相当的绝对详细刊极大展示度。
        if (lineCount <= 1)
        {
            // Here the larger of the two limits is used, so a single line is capped only by
            // maxFontSize and the final clamp. For example, height 1080 and width 1912 give
            // max(205.2, 347.6), and min with 216 gives 216.
            safeMaxSize = Math.Min(maxFontSize, Math.Max(windowHeight * 0.19, effectiveAvailWidth / 5.5));
        }
        else if (lineCount == 2)
        {
            // For example, height 1080 and width 1912 give min(127.44, 156.7) = 127.44, which the
            // final step floors to 127.0.
            safeMaxSize = Math.Min(windowHeight * 0.118, effectiveAvailWidth / 12.2);
        }
        else if (lineCount == 3)
        {
            safeMaxSize = Math.Min(windowHeight * 0.095, effectiveAvailWidth / 15.6);
        }
        else if (lineCount == 4)
        {
            safeMaxSize = Math.Min(windowHeight * 0.082, effectiveAvailWidth / 18.2);
        }
        else
        {
            safeMaxSize = Math.Min(windowHeight * 0.072, effectiveAvailWidth / 19.8);
        }

        // Rounds down to a half point so the ceiling sits on the same half-point grid the search
        // probes, then clamps it. CalculateOptimalTypography ensures maxFontSize >= minFontSize,
        // which Math.Clamp requires.
        return Math.Clamp(Math.Floor(safeMaxSize * 2.0) / 2.0, minFontSize, maxFontSize);
    }

    /// <summary>
    /// Evaluates and computes the optimal typography configuration.
    /// </summary>
    public static TypographyResult CalculateOptimalTypography(
        string message, double availWidth, double availHeight, FontFamily fontFamily, FontWeight fontWeight, double windowHeight)
    {
        // A null or blank message skips measurement and gets a fixed single-line, centred result
        // at 64 points with line height 80. The content and viewport sizes are left unset.
        if (string.IsNullOrWhiteSpace(message))
        {
            return new TypographyResult
            {
                FontSize = 64d,
                LineHeight = Math.Round(64d * LineHeightRatio),
                NeedsAutoScroll = false,
                LineCount = 1,
                RecommendedAlignment = TextAlignment.Center
            };
        }

        // Any width, height or window height that is NaN or 50 or less is replaced with a fixed
        // default, so measurement and the size range stay usable.
        if (double.IsNaN(availWidth) || availWidth <= 50) availWidth = 1080;
        if (double.IsNaN(availHeight) || availHeight <= 50) availHeight = 510;
        if (double.IsNaN(windowHeight) || windowHeight <= 50) windowHeight = 800;

        double minFontSize = GetMinFontSize(windowHeight);
        // Max keeps the ceiling at or above the floor. For example, window height 1800 gives floor
        // 64 and ceiling 240.
        double maxFontSize = Math.Max(minFontSize, GetMaxFontSize(windowHeight));

        // Maximize canvas width to maximize font size. 
        // Reduce padding to exactly 4px on each side to fit wide characters like '[' without clipping, retaining minimal safe margin.
        double effectiveAvailWidth = Math.Max(240.0, availWidth - 8.0);
        
        // Slight priority on width, allowing for mild scrolling for multi-line long announcements (up to 84% height capacity).
        double effectiveAvailHeight = Math.Max(100.0, availHeight * 0.84);

        // Sizes are searched as integers in half-point units, so floor 36 and ceiling 160 become
        // the range 72..320.
        int minInt = (int)Math.Round(minFontSize * 2);
        int maxInt = (int)Math.Round(maxFontSize * 2);

        int low = minInt;
        int high = maxInt;
        // bestInt stays at the floor and found stays false if no probed size passes; found decides
        // between the rebalancing pass and the floor-size fallback below.
        int bestInt = minInt;
        bool found = false;

        // 二分搜索寻找能在不扭曲排版、完全填满屏幕的最佳展示大字候选！
        // Binary search for the largest font that fits without distorting layout, filling the screen optimally.
        while (low <= high)
        {
            // mid / 2 converts back to points. For example, low 72 and high 320 give mid 196,
            // which is 98 points.
            int mid = (low + high) / 2;
            double midSize = mid / 2.0;

            // The comfort ceiling depends on the line count this particular size produces, so it
            // is worked out again for each probe.
            var metrics = MeasureTextBlock(message, midSize, effectiveAvailWidth, fontFamily, fontWeight);

            // Calculate the target comfortable ceiling
            double comfortMax = GetComfortMaxFontSize(metrics.LineCount, effectiveAvailWidth, windowHeight, minFontSize, maxFontSize);

            // A size passes only if its measured width and height fit with 0.5px slack and it is
            // no more than a quarter point over its comfort ceiling. The search treats passing as
            // flipping once from true to false as size grows: a pass raises the lower bound, a
            // fail lowers the upper one.
            if (metrics.Width <= effectiveAvailWidth + 0.5 && 
                metrics.Height <= effectiveAvailHeight + 0.5 &&
                midSize <= comfortMax + 0.25)
            {
                bestInt = mid;
                found = true;
                low = mid + 1;
            }
            else
            {
                high = mid - 1;
            }
        }

        // ── 观感换行后优化 ──
        // 对硬换行所产生的错位不均衡，调高宽限减小其调整步长，用更强的惩罚加强控制偏差，
        // 严控「孤字收尾」、「孤词分行」、「标点被夹止」等错位场景。
        double bestSize = bestInt / 2.0;
        // Starts the rebalancing from the searched size at full wrap width. It is measured again
        // because the last probe may have been a failing size.
        double bestMaxWidth = effectiveAvailWidth;
        var bestMetrics = MeasureTextBlock(message, bestSize, effectiveAvailWidth, fontFamily, fontWeight);

        var trimmed = message.Trim();
        // Failed searches, single-line results and trimmed messages of four characters or fewer
        // skip the rebalancing pass.
        if (found && bestMetrics.LineCount >= 2 && trimmed.Length > 4)
        {
            // The lowest size tried is 80% of the best, rounded to a half point, never below the
            // floor, and expressed in half-point units. For example, best 100 gives 80 (160
            // units), so up to 41 sizes are scanned.
            int minConverted = (int)Math.Round(Math.Max(minFontSize, Math.Round(bestSize * 0.8 * 2.0) / 2.0) * 2.0);

            // Narrower wrap widths, down to 88%, are tried only for results of two to four lines;
            // longer texts keep full width.
            double[] wrapCandidates = bestMetrics.LineCount <= 4
                ? new double[] { 1.0, 0.96, 0.92, 0.88 }
                : new double[] { 1.0 };

            // bestScore starts at MaxValue so the first candidate that survives the filters is
            // taken. If none survives, the searched layout is kept.
            double bestScore = double.MaxValue;
            double convertedSize = bestSize;
            double convertedWrap = effectiveAvailWidth;
            var convertedMetrics = bestMetrics;

            for (int c = bestInt; c >= minConverted; c--)
            {
                double candidateSize = c / 2.0;

                foreach (double factor in wrapCandidates)
                {
                    // The wrap width is never taken below 240. For example, effective width 1000
                    // with factor 0.92 gives 920.
                    double candidateWrap = Math.Max(240.0, Math.Round(effectiveAvailWidth * factor));
                    var candMetrics = MeasureTextBlock(message, candidateSize, candidateWrap, fontFamily, fontWeight);

                    // A candidate must still fit its own wrap width and the height budget. It may
                    // not use more lines than the searched layout, and it must stay under the
                    // comfort ceiling for its own line count.
                    if (candMetrics.Width > candidateWrap + 0.5 || candMetrics.Height > effectiveAvailHeight + 0.5)
                    {
                        continue;
                    }
                    // 绝不比黄金候选尺寸更密译
                    if (candMetrics.LineCount > bestMetrics.LineCount)
                    {
                        continue;
                    }

                    // 中止阀智能检查，使用商定好的绝对排版大字天花板。
                    double candidateComfortMax = GetComfortMaxFontSize(candMetrics.LineCount, effectiveAvailWidth, windowHeight, minFontSize, maxFontSize);
                    if (candidateSize > candidateComfortMax + 0.25)
                    {
                        continue;
                    }

                    double score = ScoreCandidateLayout(trimmed, candidateSize, bestSize, 
                                                        candidateWrap, effectiveAvailWidth, 
                                                        fontFamily, fontWeight, candMetrics);
                    // A candidate must improve the score by more than 0.01 to win. On a tie, the
                    // earlier candidate stays, which is the larger size or the wider wrap.
                    if (score < bestScore - 0.01)
                    {
                        bestScore = score;
                        convertedSize = candidateSize;
                        convertedWrap = candidateWrap;
                        convertedMetrics = candMetrics;
                    }
                }

                // Stops early once some candidate scores 2 or less and sizes at least one full
                // point below the best have been tried.
                if (bestScore <= 2.0 && bestInt - c >= 2)
                {
                    break;
                }
            }

            bestSize = convertedSize;
            bestMaxWidth = convertedWrap;
            bestMetrics = convertedMetrics;
        }

        bool needsAutoScroll = false;

        // If no size fit, the floor size at full width is used whatever its overflow. Auto-scroll
        // is flagged only when its height exceeds the raw available height minus 4, not the 84%
        // budget used by the search.
        if (!found)
        {
            bestSize = minFontSize;
            bestMaxWidth = effectiveAvailWidth;
            var finalMetrics = MeasureTextBlock(message, minFontSize, effectiveAvailWidth, fontFamily, fontWeight);
            bestMetrics = finalMetrics;

            if (finalMetrics.Height > availHeight - 4.0)
            {
                needsAutoScroll = true;
            }
        }

        // Text that scrolls or has five or more lines is left-aligned; everything else is centred.
        var alignment = (needsAutoScroll || bestMetrics.LineCount >= 5) ? TextAlignment.Left : TextAlignment.Center;

        // ViewportWidth reports the chosen wrap width, while ViewportHeight reports the full
        // available height.
        return new TypographyResult
        {
            FontSize = bestSize,
            LineHeight = bestMetrics.LineHeight,
            NeedsAutoScroll = needsAutoScroll,
            ContentWidth = bestMetrics.Width,
            ContentHeight = bestMetrics.Height,
            ViewportWidth = bestMaxWidth,
            ViewportHeight = availHeight,
            LineCount = bestMetrics.LineCount,
            RecommendedAlignment = alignment
        };
    }

    /// <summary>
    /// Returns a penalty where lower is better. It adds costs for shrinking size and narrowing the
    /// wrap, then bonuses and penalties for each break it reconstructs and for the shape of the
    /// last line.
    /// </summary>
    private static double ScoreCandidateLayout(
        string trimmed, 
        double candidateSize, double maxFitSize, 
        double candidateWrap, double maxWrap, 
        FontFamily fontFamily, FontWeight fontWeight, 
        MeasureMetrics measure)
    {
        // A single-line candidate is scored only by its size loss, at 2 per point, so one point
        // smaller scores 2.
        if (measure.LineCount <= 1)
        {
            // 单行宽移少，更圆橡华真实行宽，适便充分拉伸追求充分的最大浮现度。
            return (maxFitSize - candidateSize) * 2.0;
        }

        // Relative size loss is weighted 75 and relative wrap narrowing 28. For example, best 100,
        // candidate 98 and wrap 92% give 1.5 + 2.24 = 3.74 before the break checks.
        double penalty = 0;

        // 加强字号阑值惩项：不挖掘大字号就被中途断行的，大幅加大惩罚，加剧后优化往 ±2 像素范围内的
        // 及其细致移位：字号微移1~2像素，200px的两三行文案的极大空间！
        penalty += ((maxFitSize - candidateSize) / Math.Max(1.0, maxFitSize)) * 75.0;
        penalty += ((maxWrap - candidateWrap) / Math.Max(1.0, maxWrap)) * 28.0;

        // Break positions are estimates from prefix measurement and are used as indices into the
        // trimmed text.
        int[] breaks = GetLineBreakPositions(trimmed, candidateSize, candidateWrap, fontFamily, fontWeight, measure.LineCount);

        // 中括号保护：中括号包孕的日期中间断开换行将受额外的大惩罚。
        CheckBracketIntegrity(trimmed, breaks, '[', ']', ref penalty);
        // Each bracket kind is checked on its own, and only its last pair in the text is
        // considered.
        CheckBracketIntegrity(trimmed, breaks, '【', '】', ref penalty);
        CheckBracketIntegrity(trimmed, breaks, '(', ')', ref penalty);
        CheckBracketIntegrity(trimmed, breaks, '（', '）', ref penalty);

        int previous = 0;
        for (int i = 0; i < breaks.Length; i++)
        {
            int breakAt = breaks[i];
            // Breaks that do not move past the previous one, or that fall at the end of the text,
            // are skipped so the substrings stay valid.
            if (breakAt <= previous || breakAt >= trimmed.Length)
            {
                continue;
            }

            var prefix = trimmed.Substring(previous, breakAt - previous);

            // 主要缺陷设置 2：孤文本字断换行（孤立残字）
            if (prefix.Length <= 2)
            {
                // A line of two characters or fewer, whitespace included, costs 400.
                penalty += 400.0;
            }

            // Walks back over whitespace to the line's last visible character and forward to the
            // next line's first visible one. Each walk stops at the segment start or at the final
            // character.
            int prefixEndIdx = breakAt - 1;
            while (prefixEndIdx > previous && char.IsWhiteSpace(trimmed[prefixEndIdx])) prefixEndIdx--;

            int suffixStartIdx = breakAt;
            while (suffixStartIdx < trimmed.Length - 1 && char.IsWhiteSpace(trimmed[suffixStartIdx])) suffixStartIdx++;

            char prefixEnd = trimmed[prefixEndIdx];
            char suffixStart = trimmed[suffixStartIdx];

            // A break after clause punctuation, after whitespace, or before an opening bracket
            // earns a 38 bonus. Only breaks without that bonus go through the checks below, and
            // only the first rule that matches adds its penalty.
            if (IsClauseEndPunctuation(prefixEnd) || char.IsWhiteSpace(trimmed[breakAt - 1]) || IsOpeningBracket(suffixStart))
            {
                penalty -= 38.0; // 天然逗号与空格分割，给予正面奖励
            }
            else
            {
                string pair = new string(new[] { prefixEnd, suffixStart });
                // The characters on either side of the break are looked up as a pair; splitting a
                // listed word costs 260.
                if (CommonCjkCompounds.Contains(pair))
                {
                    penalty += 260.0;
                }
                else if (IsCjk(prefixEnd) && BoundTrailingSuffixes.Contains(suffixStart))
                {
                    // A CJK character followed by a listed ending character across the break costs
                    // 220.
                    penalty += 220.0;
                }
                else if (prefixEnd == '第' || prefixEnd == '请' || prefixEnd == '按')
                {
                    penalty += 220.0; // 介词/提引词被拆离结算！
                }
                else if (prefixEndIdx > previous && IsClauseEndPunctuation(trimmed[prefixEndIdx - 1]))
                {
                    // This rule is reached when the character before the line's last one is clause
                    // punctuation, so one character is left after the punctuation.
                    penalty += 210.0; // 标点后仅剩单字即断行
                }
                else if (char.IsDigit(prefixEnd))
                {
                    if (suffixStart == '班' || suffixStart == '楼' || suffixStart == '节' || suffixStart == '点' || suffixStart == '分')
                    {
                        penalty += 240.0; // 时间数字/班级楼层后置量词连拆惩罚！
                    }
                }
            }
            // The next segment starts at this break whether or not a penalty was added.
            previous = breakAt;
        }

        if (breaks.Length > 0)
        {
            // The last line is judged by its visible characters, not counting whitespace, clause
            // punctuation or closing brackets. One or fewer costs 650 and two costs 450. Three
            // costs 190 only when the text is over 16 characters, and four costs 90 only for four
            // or more lines in a text over 45 characters.
            int lastBreak = breaks[breaks.Length - 1];
            if (lastBreak > 0 && lastBreak < trimmed.Length)
            {
                var lastSegment = trimmed.Substring(lastBreak).Trim();
                int visible = CountVisibleCharsExcludingPunctuation(lastSegment);

                if (visible <= 1)
                {
                    penalty += 650.0; // 绝对残忍的最长惩罚！拒绝形成人孤观感大空洞的独字收角
                }
                else if (visible == 2)
                {
                    penalty += 450.0;
                }
                else if (visible == 3 && trimmed.Length > 16)
                {
                    penalty += 190.0;
                }
                else if (visible == 4 && measure.LineCount >= 4 && trimmed.Length > 45)
                {
                    penalty += 90.0;
                }

                // If the last line has a '[' after some text, one, two or three visible characters
                // before it add 520, 340 or 210.
                int localBracket = lastSegment.IndexOf('[');
                if (localBracket > 0)
                {
                    var beforeBracket = lastSegment.Substring(0, localBracket).Trim();
                    int leading = CountVisibleCharsExcludingPunctuation(beforeBracket);
                    if (leading == 1)
                    {
                        penalty += 520.0; // 独字带后括号重罚！
                    }
                    else if (leading == 2)
                    {
                        penalty += 340.0;
                    }
                    else if (leading == 3)
                    {
                        penalty += 210.0;
                    }
                }
            }
        }

        return penalty;
    }

    /// <summary>
    /// Adds 1000 for each break that falls after the last opening character and at or before the
    /// last closing character, when that span is at most 32 characters. For example, '[' at 10 and
    /// ']' at 20 penalise breaks at 11 through 20. A closing character that is missing or at index
    /// 0 ends the check.
    /// </summary>
    private static void CheckBracketIntegrity(string text, int[] breaks, char openChar, char closeChar, ref double penalty)
    {
        int lastClose = text.LastIndexOf(closeChar);
        if (lastClose <= 0) return;
        int lastOpen = text.LastIndexOf(openChar, lastClose - 1);
        
        // 括号跨度在 32 字符以内时，括号内部的断行均予重罚
        if (lastOpen < 0 || lastClose - lastOpen > 32) return;

        for (int b = 0; b < breaks.Length; b++)
        {
            int bPos = breaks[b];
            if (bPos > lastOpen && bPos <= lastClose)
            {
                penalty += 1000.0;
            }
        }
    }

    /// <summary>
    /// Estimates where WPF wrapped the text. For each line from the second on, it binary-searches
    /// the shortest prefix that measures with that many lines, then steps back to a spot
    /// CanWpfBreakBetween allows. Each returned index is the first character of a new line, and
    /// there are at most totalLines - 1 of them.
    /// </summary>
    private static int[] GetLineBreakPositions(string text, double fontSize, double maxWidth, FontFamily fontFamily, FontWeight fontWeight, int totalLines)
    {
        if (totalLines <= 1 || string.IsNullOrEmpty(text))
        {
            return Array.Empty<int>();
        }

        List<int> breaks = new List<int>(totalLines - 1);
        int start = 0;

        for (int lineNum = 2; lineNum <= totalLines; lineNum++)
        {
            // The search starts just after the previous break. firstFitLength defaults to the full
            // length when no prefix reaches this line count.
            int low = start + 1;
            int high = text.Length;
            int firstFitLength = high;

            while (low <= high)
            {
                int mid = (low + high) / 2;
                // Each prefix starts at index 0, so every probe lays out all the text up to mid.
                string sub = text.Substring(0, mid);
                var metrics = MeasureTextBlock(sub, fontSize, maxWidth, fontFamily, fontWeight);

                if (metrics.LineCount >= lineNum)
                {
                    firstFitLength = mid;
                    high = mid - 1;
                }
                else
                {
                    low = mid + 1;
                }
            }

            // The character that pushed the prefix onto a new line starts that line. For example,
            // if 12 characters first make two lines, the break is at index 11.
            int breakAt = firstFitLength - 1;
            
            // 主动排重：换断点在允许的范围。
            while (breakAt > start && !CanWpfBreakBetween(text[breakAt - 1], text[breakAt])) breakAt--;
            // If no allowed break lies after the previous one, the raw position is used, capped at
            // the last index.
            if (breakAt <= start)
            {
                breakAt = Math.Min(text.Length - 1, firstFitLength - 1);
            }

            breaks.Add(breakAt);
            start = breakAt;
            // Stops once a break reaches the last character, since no further line can start after
            // it.
            if (start >= text.Length - 1) break;
        }

        return breaks.ToArray();
    }

    /// <summary>
    /// Rough local model of whether a line may break between two characters, checked in order. A
    /// break is allowed after whitespace and refused before whitespace. It is refused after an
    /// opening bracket, before a closing bracket, before clause punctuation or before a hyphen. It
    /// is allowed after a hyphen, refused between two ASCII word characters, and otherwise allowed.
    /// </summary>
    private static bool CanWpfBreakBetween(char prev, char next)
    {
        bool isPrevWs = char.IsWhiteSpace(prev);
        bool isNextWs = char.IsWhiteSpace(next);

        if (isPrevWs) return true;
        if (isNextWs) return false;

        if (IsOpeningBracket(prev)) return false;
        if (IsClosingBracket(next) || IsClauseEndPunctuation(next)) return false;

        // '-' 绝对不被分割！
        if (next == '-') return false;
        if (prev == '-') return true;

        bool isPrevAsciiWord = IsAsciiWordChar(prev);
        bool isNextAsciiWord = IsAsciiWordChar(next);

        // 除非是在空格/连接符处断开换行，英文字母与数字单词 a-z, A-Z, 0-9 绝不拆散！
        if (isPrevAsciiWord && isNextAsciiWord) return false;

        return true;
    }

    private static bool IsAsciiWordChar(char c)
    {
        // The dot counts as a word character, so decimals and dotted names are kept whole.
        return (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_' || c == '.';
    }

    private static bool IsCjk(char c)
    {
        // Covers the CJK Unified Ideographs block only; extension blocks and kana do not count.
        return c >= '\u4E00' && c <= '\u9FFF';
    }

    private static bool IsOpeningBracket(char c)
    {
        // Besides the ASCII and full-width brackets, this includes the left double angle bracket
        // and the left double quotation mark.
        return c == '[' || c == '【' || c == '(' || c == '（' || c == '\u300A' || c == '\u201C';
    }

    private static bool IsClosingBracket(char c)
    {
        return c == ']' || c == '】' || c == ')' || c == '）' || c == '\u300B' || c == '\u201D';
    }

    private static bool IsClauseEndPunctuation(char c)
    {
        return c == '，' || c == '。' || c == '：' || c == '；' || c == '！' || c == '？' || c == '、' ||
               c == ',' || c == '.' || c == ':' || c == ';' || c == '!' || c == '?';
    }

    /// <summary>
    /// Counts every character except whitespace, clause punctuation and closing brackets; opening
    /// brackets are counted. For example, '下午。' gives 2.
    /// </summary>
    private static int CountVisibleCharsExcludingPunctuation(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return 0;
        int c = 0;
        foreach (var ch in s)
        {
            if (char.IsWhiteSpace(ch)) continue;
            if (IsClauseEndPunctuation(ch) || IsClosingBracket(ch)) continue;
            c++;
        }
        return c;
    }

    /// <summary>
    /// Lays the text out in a new, unparented TextBlock with a width limit and unbounded height,
    /// and reads its desired size. Creating the TextBlock needs a thread that can own WPF elements.
    /// </summary>
    private static MeasureMetrics MeasureTextBlock(string text, double fontSize, double maxWidth, FontFamily fontFamily, FontWeight fontWeight)
    {
        // The line height is rounded to whole pixels. For example, 40 points gives 50, and 41
        // points gives 51 (from 51.25).
        double lineHeightPx = Math.Round(fontSize * LineHeightRatio);

        // BlockLineHeight makes every line exactly lineHeightPx tall, which is what lets the line
        // count be worked out from the height.
        var tempTb = new TextBlock
        {
            Text = text,
            FontFamily = fontFamily,
            FontWeight = fontWeight,
            FontSize = fontSize,
            LineHeight = lineHeightPx,
            LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center
        };
        tempTb.UseLayoutRounding = true;
        tempTb.SnapsToDevicePixels = true;
        System.Windows.Media.TextOptions.SetTextFormattingMode(tempTb, System.Windows.Media.TextFormattingMode.Display);
        System.Windows.Media.TextOptions.SetTextRenderingMode(tempTb, System.Windows.Media.TextRenderingMode.ClearType);

        tempTb.Measure(new Size(maxWidth, double.PositiveInfinity));

        double desiredWidth = tempTb.DesiredSize.Width;
        double desiredHeight = tempTb.DesiredSize.Height;

        // For example, height 150 at line height 50 gives 3 lines. At least 1 is reported even
        // when the height is zero.
        int lineCount = Math.Max(1, (int)Math.Round(desiredHeight / lineHeightPx));

        return new MeasureMetrics(desiredWidth, desiredHeight, lineHeightPx, lineCount);
    }

    /// <summary>
    /// Holds the result of a single measurement. LineCount comes from height divided by line
    /// height, not from counting wrapped lines.
    /// </summary>
    private readonly struct MeasureMetrics
    {
        public readonly double Width;
        public readonly double Height;
        public readonly double LineHeight;
        public readonly int LineCount;

        public MeasureMetrics(double width, double height, double lineHeight, int lineCount)
        {
            Width = width;
            Height = height;
            LineHeight = lineHeight;
            LineCount = lineCount;
        }
    }

    /// <summary>
    /// Two-character words whose split across a line break is penalised. Ordinal comparison means
    /// the characters must match exactly.
    /// </summary>
    private static readonly HashSet<string> CommonCjkCompounds = new HashSet<string>(StringComparer.Ordinal)
    {
        "班主", "主任", "老师", "教师", "同学", "学生", "家长", "校长", "干部", "委员", "代表",
        "值日", "日生", "任课", "教务", "务处", "政教", "总务", "安全", "全办", "办公", "公室", "教室", "实验", "验室", "医务", "会议", "议室", "体育", "育馆", "图书", "书馆",
        "教学", "学楼", "一楼", "二楼", "三楼", "四楼", "五楼", "大厅", "礼堂", "操场", "走廊", "门口", "校门", "门窗", "黑板", "讲台",
        "桌面", "课本", "文具", "饮水", "水机", "空调", "照明", "灯具", "多媒", "媒体", "一体", "体机", "电源",
        "今天", "今日", "明天", "明日", "上午", "中午", "下午", "晚上", "早上", "期间", "第一", "第二", "第三", "第四", "第五", "第六", "第七", "第八",
        "一节", "二节", "三节", "四节", "五节", "六节", "节课", "班会", "会课", "课间", "课前", "课后", "放学", "上学", "下课", "上课", "本周", "周五", "正式", "式版",
        "紧急", "通知", "体验", "测试", "立即", "马上", "前往", "处理", "事务", "保持", "安静", "准备", "开始", "关于", "安排", "天气", "变化", "各班", "全班", "全校", "年级", "组织", "整理", "整理", "个人", "人物",
        "物品", "关闭", "顺序", "集合", "离校", "停止", "喧哗", "检查", "卫生", "维持", "班级", "秩序", "等待", "进班", "一趟", "联合", "上级", "教育", "主管", "管理", "部门", "最新",
        "校园", "要求", "认真", "开展", "一次", "用电", "文明", "活动", "路队", "传染", "染病", "日常", "防护", "联系", "核对", "专项", "重点",
        "提醒", "不得", "追逐", "打闹", "私自", "携带", "违规", "电器", "危险", "进校", "逗留", "完成", "点击", "确认", "收到", "自查", "登记",
        "下楼", "上楼", "疏散", "演练", "熟悉", "路线", "楼梯", "值守", "分工", "区域", "严禁", "推搡", "拥挤", "逆行"
    };

    /// <summary>
    /// Characters treated as word endings; a CJK character followed by one of them across a break
    /// is penalised.
    /// </summary>
    private static readonly HashSet<char> BoundTrailingSuffixes = new HashSet<char>
    {
        '们', '任', '务', '处', '室', '馆', '楼', '厅', '校', '课', '节', '生', '长', '员', '品', '源', '序', '气', '化', '静'
    };
}
