/*
 * Evaluates a text expression of numbers, bracket groups, arithmetic, comparison, logic and
 * function tokens to a single double. Tokenize scans the string into numeric literals and entries
 * of TokenDictionary, and it decides whether a '-' is a sign, a negation or a subtraction.
 * ShuntingYard reorders those tokens into postfix order using the priorities in the table and
 * IsPriority. Solve then folds the postfix list on a value stack. Comparisons and AND/OR yield 1
 * or 0 within Tolerance, and the trigonometric functions are scaled by AngleConversion. Several
 * malformed inputs make Solve return 0 instead of a value.
 */
using System;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;

namespace BeldeNia
{

    internal class MATH
    {
        /// <summary>
        /// Solve and ShuntingYard branch on the family. A Group token that reaches Solve matches no
        /// case, so it is skipped.
        /// </summary>
        enum TokenFamily
        {
            Num,
            Group,
            Operator,
            Function
        }
        /// <summary>
        /// Picks the exact operation within a family. Num, GroupOpen and GroupClose only steer
        /// parsing and are never evaluated as operations.
        /// </summary>
        enum TokenType
        {
            Num,
            GroupOpen,
            GroupClose,
            Add,
            Substract,
            Multiply,
            Divide,
            Pow,
            Abs,
            Floor,
            Ceiling,
            Round,
            Sqrt,
            Sqr,
            Log10,
            Exp,
            Cos,
            Sin,
            Tan,
            Acos,
            Asin,
            Atan,
            Equal,
            NotEqual,
            GreaterOrEqual,
            LesserOrEQual,
            GreaterThan,
            LesserThan,
            And,
            Or
        }

        /// <summary>
        /// Multiplies the argument of COS, SIN and TAN, and divides the result of ACOS, ASIN and
        /// ATAN. For example, with π/180 the expression SIN[30] computes sin(0.5236) = 0.5.
        /// </summary>
        private double AngleConversion;
        /// <summary>
        /// Sets the closeness used by EQ, NE, GE, LE, AND and OR. With the default 1e-6, "0.1+0.2
        /// EQ 0.3" gives 1 even though the sum is 0.30000000000000004.
        /// </summary>
        private double Tolerance;

        internal MATH(double angleconversion, double tolerance = 0.000001)
        {
            AngleConversion = angleconversion;
            Tolerance = tolerance;

        }
        /// <summary>
        /// One lexical unit. Value is display text and is not what Solve evaluates; the only other
        /// read of it is Tokenize's empty-text check. Priority and RightAssociative matter only for
        /// operators, and the "-1 *" token that Tokenize inserts uses them too.
        /// </summary>
        private class Token
        {
            public TokenFamily Family;
            public TokenType Type;

            public string     Value;
            public int        Priority;
            public bool       RightAssociative;



            public Token(string v, TokenFamily f, TokenType t, int p = 0, bool ra = false)
            {
                Value = v;
                Family = f;
                Type = t;
                Priority = p;
                RightAssociative = ra;
            }
        }

        /// <summary>
        /// Postfix evaluation: literals are pushed, and each operator pops two values and each
        /// function pops one, then the result is pushed. A literal that fails to parse, or an
        /// operator other than '-' with too few operands, ends the evaluation with 0. An empty
        /// expression also yields 0.
        /// </summary>
        internal double Solve(string exp)
        {
            double a = 0;
            List<Token> tokenList = Tokenize(exp).ToList();
            tokenList = ShuntingYard(tokenList).ToList();
            Stack<double> numList = new Stack<double>();
            foreach (var item in tokenList)
            {
                switch (item.Family)
                {
                    case TokenFamily.Num:
                        // Uses the invariant culture, so '.' is always the decimal point. A
                        // literal such as "1.2.3", or a lone "-" left at the end of the input,
                        // fails to parse and makes the whole result 0.
                        if (!Double.TryParse(item.Value, NbStyle, Culture, out a)) { return 0; }
                        numList.Push(a);
                        break;
                    case TokenFamily.Operator:
                        if (numList.Count >= 2)
                        {
                            // The first pop is the right operand. For "8-3" the postfix list is 8
                            // 3 -, so num1 = 3, num2 = 8, and num2 - num1 = 5.
                            double num1 = numList.Pop();
                            double num2 = numList.Pop();
                            switch (item.Type)
                            {
                                case TokenType.Add:       a = num2 + num1; break;
                                case TokenType.Substract: a = num2 - num1; break;
                                case TokenType.Multiply:  a = num2 * num1; break;
                                // Dividing by zero follows double arithmetic and gives Infinity or
                                // NaN rather than throwing.
                                case TokenType.Divide:    a = num2 / num1; break;
                                case TokenType.Pow:       a = Math.Pow(num2, num1); break;
                                case TokenType.Equal:
                                    if (Math.Abs(num2 - num1) < this.Tolerance)
                                    { a = 1; }
                                    else
                                    { a = 0; }
                                    break;
                                case TokenType.NotEqual:
                                                          if (Math.Abs(num2 - num1) > this.Tolerance)
                                    { a = 1; }
                                    else
                                    { a = 0; }
                                    break;
                                case TokenType.GreaterOrEqual:
                                    if ((num2 > num1) || (Math.Abs(num2 - num1) < this.Tolerance))
                                    { a = 1; }
                                    else
                                    { a = 0; }
                                    break;
                                case TokenType.LesserOrEQual:
                                    if ((num2 < num1) || (Math.Abs(num2 - num1) < this.Tolerance))
                                    { a = 1; }
                                    else
                                    { a = 0; }
                                    break;
                                case TokenType.GreaterThan:
                                    if (num2 > num1)
                                    { a = 1; }
                                    else
                                    { a = 0; }
                                    break;
                                case TokenType.LesserThan:
                                    if (num2 < num1)
                                    { a = 1; }
                                    else
                                    { a = 0; }
                                    break;
                                case TokenType.And:
                                    // An operand counts as true only when it lies within Tolerance
                                    // of 1. So "2 AND 1" gives 0, not 1.
                                    if ((Math.Abs(num2 - 1) < this.Tolerance) && (Math.Abs(num1 - 1) < this.Tolerance))
                                    { a = 1; }
                                    else
                                    { a = 0; }
                                    break;
                                case TokenType.Or:
                                    if ((Math.Abs(num2 - 1) < this.Tolerance) || (Math.Abs(num1 - 1) < this.Tolerance))
                                    { a = 1; }
                                    else
                                    { a = 0; }
                                    break;
                            }
                        }
                        else
                        {
                            // Reached when the tokenizer emitted '-' at the very start of the
                            // expression. The single stacked value is negated in place: "-[2]+3"
                            // becomes 2 - 3 + in postfix, which is -2 + 3 = 1.
                            if (item.Type == TokenType.Substract)
                            {
                                a = -1 * numList.Pop();
                                numList.Push(a);
                            }
                            else
                            {
                                return 0;
                            }
                            // Leaves the Operator case here because the negated value is already
                            // pushed. Falling through to the push below would store it twice.
                            break;
                        }
                        numList.Push(a);
                        break;
                    case TokenFamily.Function:
                        if (numList.Count >= 1)
                        {
                            switch (item.Type)
                            {
                                case TokenType.Abs:     a = Math.Abs(numList.Pop()); break;
                                case TokenType.Floor:   a = Math.Floor(numList.Pop()); break;
                                case TokenType.Ceiling: a = Math.Ceiling(numList.Pop()); break;
                                // Math.Round with no mode rounds halves to even, so ROUND[2.5]
                                // gives 2 and ROUND[3.5] gives 4.
                                case TokenType.Round:   a = Math.Round(numList.Pop()); break;
                                case TokenType.Sqrt:    a = Math.Sqrt(numList.Pop()); break;
                                case TokenType.Sqr:     a = Math.Pow(numList.Pop(), 2); break;
                                case TokenType.Log10:   a = Math.Log10(numList.Pop()); break;
                                case TokenType.Exp:     a = Math.Exp(numList.Pop()); break;
                                // The argument is scaled into radians by AngleConversion before
                                // the call.
                                case TokenType.Cos:     a = Math.Cos(AngleConversion * numList.Pop()); break;
                                case TokenType.Sin:     a = Math.Sin(AngleConversion * numList.Pop()); break;
                                case TokenType.Tan:     a = Math.Tan(AngleConversion * numList.Pop()); break;
                                // The inverse functions convert their result back: ACOS[0.5] gives 60.
                                case TokenType.Acos:    a = Math.Acos(numList.Pop()) / AngleConversion; break;
                                case TokenType.Asin:    a = Math.Asin(numList.Pop()) / AngleConversion; break;
                                case TokenType.Atan:    a = Math.Atan(numList.Pop()) / AngleConversion; break;
                            }
                            numList.Push(a);
                            break;
                        }
                        else { return 0; }
                }
                
            }
            // Each branch sets a to the value it pushes, so a is always the top of the stack here.
            // For "2+3*4" the last push is 2 + 12 = 14.
            return a;

        }


        bool IsPriority(Token tk1, Token tk2)
        {
            // True means the stacked operator tk2 is output before tk1 is pushed.
            // Left-associative: equal priority pops, so "8-3-2" is (8-3)-2 = 3. A right-associative
            // tk1 (only "**") pops only higher priorities, so "2**3**2" is 2**(3**2) = 512.
            return tk1.RightAssociative ? tk1.Priority < tk2.Priority : tk1.Priority <= tk2.Priority;
        }

        /// <summary>
        /// Maps the input spelling to a shared Token instance. Function keys include their opening
        /// '[', so "SIN[" is one token and its closing ']' ends the argument. Priorities from
        /// loosest to tightest: AND/OR 1, comparisons 2, + and - 3, * and / 4, ** 5
        /// (right-associative). Words such as EQ are separated only by what comes next, since
        /// whitespace is removed.
        /// </summary>
        IDictionary<string, Token> TokenDictionary = new Dictionary<string, Token>
        {
            {"[", new Token("[", TokenFamily.Group, TokenType.GroupOpen, 0)},
            {"]", new Token("]", TokenFamily.Group, TokenType.GroupClose, 0)},
            {"ABS[", new Token("Abs", TokenFamily.Function, TokenType.Abs, 0)},
            {"FIX[", new Token("Floor", TokenFamily.Function, TokenType.Floor, 0)},
            {"FUP[", new Token("Ceiling", TokenFamily.Function, TokenType.Ceiling, 0)},
            {"ROUND[", new Token("Round", TokenFamily.Function, TokenType.Round, 0)},
            {"SQRT[", new Token("Sqrt", TokenFamily.Function, TokenType.Sqrt, 0)},
            {"SQR[", new Token("Sqr", TokenFamily.Function, TokenType.Sqr, 0)},
            {"LOG[", new Token("Log10", TokenFamily.Function, TokenType.Log10, 0)},
            {"EXP[", new Token("Exp", TokenFamily.Function, TokenType.Exp, 0)},
            {"COS[", new Token("Cos", TokenFamily.Function, TokenType.Cos, 0)},
            {"SIN[", new Token("Sin", TokenFamily.Function, TokenType.Sin, 0)},
            {"TAN[", new Token("Tan", TokenFamily.Function, TokenType.Tan, 0)},
            {"ACOS[", new Token("Acos", TokenFamily.Function, TokenType.Acos, 0)},
            {"ASIN[", new Token("Asin", TokenFamily.Function, TokenType.Asin, 0)},
            {"ATAN[", new Token("Atan", TokenFamily.Function, TokenType.Atan, 0)},
            {"+", new Token("+", TokenFamily.Operator, TokenType.Add, 3)},
            {"-", new Token("-", TokenFamily.Operator, TokenType.Substract, 3)},
            {"*", new Token("*", TokenFamily.Operator, TokenType.Multiply, 4)},
            {"/", new Token("/", TokenFamily.Operator, TokenType.Divide, 4)},
            {"**", new Token("**", TokenFamily.Operator, TokenType.Pow, 5, true)},
            {"AND", new Token("&&", TokenFamily.Operator, TokenType.And, 1)},
            {"OR", new Token("||", TokenFamily.Operator, TokenType.Or, 1)},
            {"EQ", new Token("==", TokenFamily.Operator, TokenType.Equal, 2)},
            {"NE", new Token("!=", TokenFamily.Operator, TokenType.NotEqual, 2)},
            {"GE", new Token(">=", TokenFamily.Operator, TokenType.GreaterOrEqual, 2)},
            {"LE", new Token("<=", TokenFamily.Operator, TokenType.LesserOrEQual, 2)},
            {"GT", new Token(">", TokenFamily.Operator, TokenType.GreaterThan, 2)},
            {"LT", new Token("<", TokenFamily.Operator, TokenType.LesserThan, 2)}
        };


        /// <summary>
        /// Runs a two-mode scanner. Number mode gathers a literal, while operator mode grows the
        /// longest prefix of a dictionary key. A character that ends one mode is processed again in
        /// the other mode through the reprocess loop. Whitespace is discarded everywhere, so "2 3"
        /// reads as the literal 23.
        /// </summary>
        IEnumerable<Token> Tokenize(string expression)
        {
            // Seeds the scan as if an operator preceded the expression. This lets a leading '-'
            // start a literal, and its empty Value marks "start of expression" for the minus
            // handling below.
            Token lastToken = new Token("", TokenFamily.Operator, TokenType.Add);
            using (StringReader infixExpReader = new StringReader(expression))
            {
                StringBuilder builder = new StringBuilder();
                // True while in number mode. The scan starts in number mode and returns to it
                // after every emitted dictionary token.
                bool isFirst = true;
                while (true)
                {
                    char tokenChar;
                    int intVal;
                    if ((intVal = infixExpReader.Read()) == -1)
                    {
                        break;
                    }
                    tokenChar = (char)intVal;
                    if (Char.IsWhiteSpace(tokenChar))
                    {
                        continue;
                    }
                    bool reprocess = true;
                    while (reprocess)
                    {
                        reprocess = false;
                        if (isFirst)
                        {
                            // In number mode, digits and '.' are collected; a leading '-' is
                            // folded into the literal only right after an operator, "[" or a
                            // function's "[", so "2-3" stays a subtraction while "2*-3" yields the
                            // literal "-3".
                            if (char.IsDigit(tokenChar) || tokenChar == '.')
                            {
                                builder.Append(tokenChar);
                            }
                            else if (tokenChar == '-' && builder.Length == 0 &&
                                (lastToken.Family == TokenFamily.Operator || lastToken.Type == TokenType.GroupOpen || lastToken.Family == TokenFamily.Function))
                            {
                                builder.Append(tokenChar);
                            }
                            else
                            {
                                if (builder.Length > 0)
                                {
                                    if (builder.ToString() == "-")
                                    {
                                        // A minus right after "[", a function's "[" or an
                                        // operator negates the whole next operand, so it becomes
                                        // "-1 *", bound like "**" so that it pops nothing; this
                                        // keeps "[-SIN[x]]" and "2*-[3]" working, since "-"
                                        // cannot be glued to a function name or a bracket.
                                        if (lastToken.Type == TokenType.GroupOpen || lastToken.Family == TokenFamily.Function ||
                                            (lastToken.Family == TokenFamily.Operator && lastToken.Value != "")) //If groupOpen als -1*
                                        {
                                            yield return new Token("-1", TokenFamily.Num, TokenType.Num);
                                            yield return lastToken = new Token("*", TokenFamily.Operator, TokenType.Multiply, 5, true);
                                        }
                                        else //else write it as negative
                                        {
                                            // At the start of the expression (the seed operator
                                            // has no text) the minus is emitted as a plain
                                            // subtraction operator; Solve treats it as negation
                                            // when fewer than two values are on the stack.
                                            yield return lastToken = TokenDictionary["-"];
                                        }
                                        builder.Clear();
                                    }
                                    else
                                    {
                                        // Emits the gathered digits, which may carry a leading
                                        // '-', as one literal. For example, "2*-3" gives the
                                        // tokens 2, *, -3.
                                        yield return lastToken = new Token(builder.ToString(), TokenFamily.Num, TokenType.Num);
                                        builder.Clear();
                                    }
                                }
                                // Switches to operator mode and feeds the same character back. So
                                // in "2+3", the '+' that ended the literal 2 is then matched as an
                                // operator.
                                isFirst = false;
                                reprocess = true;
                            }
                        }
                        else
                        {
                            // Keeps extending while any key begins with the text so far plus this
                            // character. In "2**3" the second '*' extends "*" to "**"; in "2*-3"
                            // the text "*-" matches no key, so "*" is emitted.
                            bool isToken = false;
                            foreach (var t in TokenDictionary)
                            {
                                if (t.Key.StartsWith(builder.ToString() + tokenChar.ToString()))
                                {
                                    isToken = true;
                                }
                            }
                            if (isToken)
                            {
                                builder.Append(tokenChar);
                            }
                            else
                            {
                                // When builder is empty, or its text is not a complete key,
                                // nothing is emitted and the current character is dropped.
                                if (builder.Length > 0)
                                {
                                    if (TokenDictionary.ContainsKey(builder.ToString()))
                                    {
                                        yield return lastToken = TokenDictionary[builder.ToString()];
                                        // Any emitted dictionary token, including ']', returns to
                                        // number mode. After ']' a '-' is not folded into a
                                        // literal, because the previous token is not an operator
                                        // or an opening bracket, so "[2]-3" is a subtraction.
                                        isFirst = true;
                                        builder.Clear();
                                        reprocess = true;
                                    }
                                }
                            }
                        }
                    }
                }
                // Flushes whatever is still in builder once the input ends. A trailing ']' or a
                // final literal is only emitted here.
                if (builder.Length > 0)
                {
                    if (isFirst)
                    {
                        yield return new Token(builder.ToString(), TokenFamily.Num, TokenType.Num);
                    }
                    else
                    {
                        if (TokenDictionary.ContainsKey(builder.ToString()))
                        {
                            yield return TokenDictionary[builder.ToString()];
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Orders the tokens by the shunting-yard method and yields them lazily. Literals pass
        /// straight through, operators wait on the stack until IsPriority lets them out, and
        /// bracket groups and function calls hold their operators until the matching ']'.
        /// </summary>
        IEnumerable<Token> ShuntingYard(IEnumerable<Token> tokens)
        {
            Stack<Token> stack = new Stack<Token>();
            foreach (Token token in tokens)
            {
                switch (token.Family)
                {
                    case TokenFamily.Num:
                        yield return token;
                        break;
                    case TokenFamily.Function:
                        // Pushes an unnamed GroupOpen beneath the function. The ']' that closes
                        // the argument then pops the argument's operators, then the function
                        // itself, then this sentinel. For example, SIN[30+60] becomes 30 60 + SIN.
                        stack.Push(new Token("", TokenFamily.Group, TokenType.GroupOpen));
                        stack.Push(token);
                        break;
                    case TokenFamily.Operator:
                        // Stops at any non-operator, so an operator never pops across an open
                        // bracket or a pending function.
                        while (stack.Any() && stack.Peek().Family == TokenFamily.Operator &&
                                IsPriority(token, stack.Peek()))
                        {
                            yield return stack.Pop();
                        }
                        stack.Push(token);
                        break;
                    case TokenFamily.Group:
                        if (token.Type == TokenType.GroupOpen)
                        {
                            stack.Push(token);
                        }
                        else
                        {
                            // Pops every operator, and any function above the bracket, into the
                            // output. The bracket itself is then dropped and never output.
                            while (stack.Peek().Type != TokenType.GroupOpen)
                            {
                                yield return stack.Pop();
                            }
                            stack.Pop();
                        }
                        break;
                }

            }
            // Outputs the remaining stacked tokens in pop order, the most recently pushed first.
            while (stack.Any())
            {
                yield return stack.Pop();
            }
        }

        /// <summary>
        /// NumberStyles.Number allows a leading sign and a decimal point, which covers every
        /// literal form Tokenize builds.
        /// </summary>
        static NumberStyles NbStyle = NumberStyles.Number;
        static CultureInfo Culture = CultureInfo.InvariantCulture;
    }

}
