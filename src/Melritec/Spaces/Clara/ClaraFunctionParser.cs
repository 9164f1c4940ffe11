using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Melritec.Spaces.Clara
{
    /// <summary>
    /// Parses function calls from Aurora streaming text.
    /// Function calls are embedded in the text as [[function_name:param1=value1,param2=value2]].
    /// The Aurora system prompt instructs the LLM to use these markers for actions like pointing and animations.
    /// </summary>
    public class ClaraFunctionParser
    {
        // Regex to match function calls: [[function_name:params]]
        // Supports: [[function]], [[function_name]], [[function_name:param=value,param2=value2]]
        // Function names can contain letters, numbers and underscores
        private static readonly Regex FunctionPattern = new Regex(
            @"\[\[([a-zA-Z_][a-zA-Z0-9_]*):?([^\]]*)\]\]",
            RegexOptions.Compiled
        );

        // Pattern to match separator text between function calls (commas and whitespace only)
        private static readonly Regex SeparatorOnlyPattern = new Regex(
            @"^[\s,]+$",
            RegexOptions.Compiled
        );

        /// <summary>
        /// Holds text carried over between chunks: an unfinished "[[...]]" marker, or "[" that may
        /// begin one.
        /// </summary>
        private readonly StringBuilder partialBuffer = new StringBuilder();
        private readonly bool debugMode;

        // Tracks if we just processed a function call, to skip separator text that follows
        private bool lastProcessedWasFunction;

        public ClaraFunctionParser(bool debugMode = false)
        {
            this.debugMode = debugMode;
        }

        /// <summary>
        /// Process a streaming text chunk.
        /// Returns the cleaned text (function calls removed) and any complete function calls found.
        /// </summary>
        public ParseResult ParseStreamingChunk(string chunk)
        {
            if (string.IsNullOrEmpty(chunk))
            {
                return new ParseResult { DisplayText = string.Empty };
            }

            partialBuffer.Append(chunk);
            // The carried-over partial is prefixed, so matches span chunk boundaries: "[[poi" then
            // "nt:target=x]]" gives one call.
            string buffer = partialBuffer.ToString();

            Log($"Buffer content: \"{buffer}\"");

            ParseResult result = new ParseResult();
            StringBuilder displayBuilder = new StringBuilder();

            // Track where we've processed up to
            int processedUpTo = 0;

            // Find all complete function calls
            MatchCollection matches = FunctionPattern.Matches(buffer);
            Log($"Found {matches.Count} function match(es)");

            // Use a local variable for tracking function state to avoid skipping the first function
            bool wasFunction = lastProcessedWasFunction;

            foreach (Match match in matches)
            {
                Log($"Match found at {match.Index}: \"{match.Value}\"");

                // Add text before this function call (if any)
                if (match.Index > processedUpTo)
                {
                    // This text is emitted right away, so nothing before the first marker is ever
                    // held back.
                    string beforeText = buffer.Substring(processedUpTo, match.Index - processedUpTo);
                    // Skip separator-only text (like ", " or just whitespace) between function calls
                    if (wasFunction && IsOnlySeparators(beforeText))
                    {
                        Log($"Skipping separator between functions: \"{beforeText}\"");
                    }
                    else if (wasFunction)
                    {
                        // Was after a function call but has actual text - trim leading separators
                        displayBuilder.Append(TrimLeadingSeparators(beforeText));
                    }
                    else
                    {
                        displayBuilder.Append(beforeText);
                    }
                }

                // Parse the function call
                ClaraFunctionCall call = ParseFunctionFromMatch(match);
                if (call != null)
                {
                    // Calls that throw while parsing are dropped but still removed from the
                    // display text, because processedUpTo advances regardless.
                    result.Functions.Add(call);
                    Log($"Parsed function: {call.FunctionName} with target={call.GetParameter("target")}");
                }

                // The marker text is never appended to the display, which is how calls are
                // stripped from what the user sees.
                processedUpTo = match.Index + match.Length;
                wasFunction = true;
            }

            // Check for partial function at end of buffer
            string remaining = buffer.Substring(processedUpTo);
            // A tail such as "Hi [[po" or "Hi [" is held back so a half-typed marker never flashes
            // on screen.
            int potentialStart = FindPotentialFunctionStart(remaining);

            Log($"Remaining after matches: \"{remaining}\", potentialStart={potentialStart}");

            if (potentialStart >= 0)
            {
                // There's a potential partial function - keep it in buffer
                string definite = remaining.Substring(0, potentialStart);
                string partial = remaining.Substring(potentialStart);

                Log($"Buffering partial: \"{partial}\", outputting: \"{definite}\"");

                // Separator-only text right after a call (", " between two markers) is dropped
                // even when a partial follows it.
                if (!wasFunction || !IsOnlySeparators(definite))
                {
                    if (wasFunction && !string.IsNullOrEmpty(definite))
                    {
                        displayBuilder.Append(TrimLeadingSeparators(definite));
                    }
                    else
                    {
                        displayBuilder.Append(definite);
                    }
                }

                partialBuffer.Clear();
                // Only the unfinished tail is kept; everything before it has already been emitted
                // or discarded.
                partialBuffer.Append(partial);
                result.HasPendingPartial = true;
                // The state carries into the next chunk so separators after a call that arrive in
                // a later chunk are still trimmed.
                lastProcessedWasFunction = wasFunction;
            }
            else
            {
                lastProcessedWasFunction = wasFunction;
                // No partial function - output remaining (but skip separator-only text after function)
                if (!wasFunction || !IsOnlySeparators(remaining))
                {
                    if (wasFunction && !string.IsNullOrEmpty(remaining))
                    {
                        // Was after a function call but has actual text - trim leading separators
                        displayBuilder.Append(TrimLeadingSeparators(remaining));
                        // Real text was emitted, so the next chunk no longer counts as following a
                        // call.
                        lastProcessedWasFunction = false;
                    }
                    else
                    {
                        // This branch runs when no call preceded the text, or when the remainder
                        // is empty.
                        displayBuilder.Append(remaining);
                        // Only reset if we output actual non-separator text
                        lastProcessedWasFunction = wasFunction && string.IsNullOrEmpty(remaining);
                    }
                }
                // With no partial, every byte of the buffer has been emitted or skipped, so
                // nothing carries forward.
                partialBuffer.Clear();
                result.HasPendingPartial = false;
            }

            result.DisplayText = displayBuilder.ToString();
            Log($"Output DisplayText: \"{result.DisplayText}\"");
            return result;
        }

        /// <summary>
        /// Flush any remaining content in the buffer.
        /// Call this when streaming is complete.
        /// </summary>
        public string FlushBuffer()
        {
            // Whatever is still buffered, including an unclosed "[[...", is returned as plain
            // text, since the stream is over.
            string result = partialBuffer.ToString();
            partialBuffer.Clear();

            // Drop separator-only leftovers that follow a function call
            if (lastProcessedWasFunction && IsOnlySeparators(result))
            {
                // A trailing ", " after the last call produces nothing instead of stray
                // punctuation.
                lastProcessedWasFunction = false;
                return string.Empty;
            }

            // Strip leading separator text if the last thing we processed was a function call
            if (lastProcessedWasFunction && !string.IsNullOrEmpty(result))
            {
                result = TrimLeadingSeparators(result);
            }

            lastProcessedWasFunction = false;
            return result;
        }

        /// <summary>
        /// Reset the parser state. Call at the start of a new response.
        /// </summary>
        public void Reset()
        {
            // Without this, a partial or the after-call flag from the previous reply would leak
            // into the next one.
            partialBuffer.Clear();
            lastProcessedWasFunction = false;
        }

        /// <summary>
        /// Parse complete (non-streaming) text and extract all function calls.
        /// </summary>
        public ParseResult ParseComplete(string text)
        {
            // Stateless: does not use or touch the streaming buffer, so it can run alongside a
            // stream.
            if (string.IsNullOrEmpty(text))
            {
                return new ParseResult { DisplayText = string.Empty };
            }

            ParseResult result = new ParseResult();
            StringBuilder displayBuilder = new StringBuilder();
            int lastIndex = 0;
            bool wasFunction = false;

            MatchCollection matches = FunctionPattern.Matches(text);

            foreach (Match match in matches)
            {
                // Add text before this function call
                if (match.Index > lastIndex)
                {
                    string beforeText = text.Substring(lastIndex, match.Index - lastIndex);
                    // Skip separator-only text (like ", ") between function calls
                    if (!wasFunction || !IsOnlySeparators(beforeText))
                    {
                        if (wasFunction)
                        {
                            displayBuilder.Append(TrimLeadingSeparators(beforeText));
                        }
                        else
                        {
                            displayBuilder.Append(beforeText);
                        }
                    }
                }

                // Parse the function call
                ClaraFunctionCall call = ParseFunctionFromMatch(match);
                if (call != null)
                {
                    result.Functions.Add(call);
                }

                // Update position
                lastIndex = match.Index + match.Length;
                wasFunction = true;
            }

            // Add remaining text (skip separator-only text after function calls)
            if (lastIndex < text.Length)
            {
                string remaining = text.Substring(lastIndex);
                if (!wasFunction || !IsOnlySeparators(remaining))
                {
                    if (wasFunction)
                    {
                        displayBuilder.Append(TrimLeadingSeparators(remaining));
                    }
                    else
                    {
                        displayBuilder.Append(remaining);
                    }
                }
            }

            // Only the complete parse trims trailing whitespace; streaming output keeps it because
            // more text may follow.
            result.DisplayText = displayBuilder.ToString().TrimEnd();
            return result;
        }

        /// <summary>
        /// Find the start of a potential function call that might be incomplete
        /// </summary>
        private int FindPotentialFunctionStart(string text)
        {
            // Returns the index where held-back text starts, or -1 when the whole string can be
            // emitted.
            if (string.IsNullOrEmpty(text))
            {
                return -1;
            }

            // Check for obvious partial function start at the end
            if (text.EndsWith("["))
            {
                // Might be the start of "[["
                int idx = text.Length - 1;
                // A trailing "[[" is handled by the search below
                if (idx == 0 || text[idx - 1] != '[')
                {
                    // A lone trailing "[" is held because the next chunk may supply the second
                    // "[".
                    return idx;
                }
            }

            // Look for any [[ that doesn't have a matching ]]
            int searchStart = 0;
            while (searchStart < text.Length)
            {
                // Any "[[" without a full match is held, so literal "[[" in prose suppresses
                // output until the stream flushes.
                int openIdx = text.IndexOf("[[", searchStart);
                if (openIdx < 0)
                {
                    break;
                }

                // Check if this [[ has a complete match
                string subStr = text.Substring(openIdx);
                Match match = FunctionPattern.Match(subStr);

                if (match.Success && match.Index == 0)
                {
                    // This is a complete function, skip past it
                    searchStart = openIdx + match.Length;
                    continue;
                }

                // This looks like an incomplete function
                return openIdx;
            }

            return -1;
        }

        /// <summary>
        /// Check if text is only separators (commas, whitespace) - used to skip text between function calls
        /// </summary>
        private static bool IsOnlySeparators(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                // Empty is not counted as separators, so callers' empty checks stay distinct from
                // the skip rule.
                return false;
            }
            return SeparatorOnlyPattern.IsMatch(text);
        }

        /// <summary>
        /// Trim leading commas and whitespace from text. Used to clean up text after function calls.
        /// </summary>
        private static string TrimLeadingSeparators(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }
            int start = 0;
            // Both commas and any whitespace, including newlines, are stripped from the start.
            while (start < text.Length && (text[start] == ',' || char.IsWhiteSpace(text[start])))
            {
                start++;
            }
            return start > 0 ? text.Substring(start) : text;
        }

        /// <summary>
        /// Parse a function call from a regex match
        /// </summary>
        private ClaraFunctionCall ParseFunctionFromMatch(Match match)
        {
            try
            {
                string functionName = match.Groups[1].Value;
                string paramString = match.Groups[2].Value;

                Dictionary<string, string> parameters = new Dictionary<string, string>();

                if (!string.IsNullOrEmpty(paramString))
                {
                    // Split by comma
                    string[] pairs = paramString.Split(',');

                    foreach (string pair in pairs)
                    {
                        string trimmedPair = pair.Trim();
                        if (string.IsNullOrEmpty(trimmedPair))
                        {
                            continue;
                        }

                        int equalsIndex = trimmedPair.IndexOf('=');
                        // A pair starting with "=" has equalsIndex 0 and is treated as a flag
                        // keyed by the whole pair text.
                        if (equalsIndex > 0)
                        {
                            string key = trimmedPair.Substring(0, equalsIndex).Trim();
                            string value = trimmedPair.Substring(equalsIndex + 1).Trim();
                            // For duplicate keys the last one wins: "a=1,a=2" gives a=2.
                            parameters[key] = value;
                        }
                        else
                        {
                            // Flag-style parameter without value
                            parameters[trimmedPair] = "true";
                        }
                    }
                }

                // RawText keeps the exact matched marker, including brackets.
                return new ClaraFunctionCall(functionName, parameters, match.Value);
            }
            catch (Exception ex)
            {
                Log($"Error parsing function: {ex.Message}");
                return null;
            }
        }

        private void Log(string message)
        {
            if (debugMode)
            {
                Debug.Log($"[ClaraFunctionParser] {message}");
            }
        }

        /// <summary>
        /// Result of parsing: text to display and the function calls found.
        /// </summary>
        public class ParseResult
        {
            public string DisplayText { get; set; }
            public bool HasPendingPartial { get; set; }
            public List<ClaraFunctionCall> Functions { get; set; } = new List<ClaraFunctionCall>();
        }
    }

    /// <summary>
    /// Represents a parsed function call from Aurora LLM
    /// </summary>
    public class ClaraFunctionCall
    {
        public string FunctionName { get; }
        public IReadOnlyDictionary<string, string> Parameters { get; }
        public string RawText { get; }

        public ClaraFunctionCall(string functionName, Dictionary<string, string> parameters, string rawText)
        {
            FunctionName = functionName;
            // The dictionary is stored by reference rather than copied.
            Parameters = parameters;
            RawText = rawText;
        }

        /// <summary>
        /// Get a parameter value, or the default if not present
        /// </summary>
        public string GetParameter(string key, string defaultValue = null)
        {
            return Parameters.TryGetValue(key, out string value) ? value : defaultValue;
        }

        /// <summary>
        /// Get a float parameter, or default if not present/parseable
        /// </summary>
        public float GetParameterFloat(string key, float defaultValue = 0f)
        {
            if (Parameters.TryGetValue(key, out string value) &&
                float.TryParse(value, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float result))
            {
                return result;
            }
            return defaultValue;
        }

        /// <summary>
        /// Get an int parameter, or default if not present/parseable
        /// </summary>
        public int GetParameterInt(string key, int defaultValue = 0)
        {
            if (Parameters.TryGetValue(key, out string value) &&
                int.TryParse(value, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out int result))
            {
                return result;
            }
            return defaultValue;
        }

        /// <summary>
        /// Get a bool parameter (true/false string or 1/0), or default if not present
        /// </summary>
        public bool GetParameterBool(string key, bool defaultValue = false)
        {
            if (Parameters.TryGetValue(key, out string value))
            {
                // A present key with any other value, such as "yes", gives false, not the default.
                return value.ToLowerInvariant() == "true" || value == "1";
            }
            return defaultValue;
        }

        public override string ToString()
        {
            // Pairs are joined as "[key, value]", so this output does not round-trip through the
            // parser.
            return $"[[{FunctionName}:{string.Join(",", Parameters)}]]";
        }
    }
}
