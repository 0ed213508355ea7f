/*
 * Parses small arithmetic formulas over named variables into a tree of Expr nodes, then evaluates
 * that tree on demand through a VariablesDelegate. Parse tokenizes the text and builds the tree by
 * recursive descent over operands: constants, variables, brackets, unary signs and the min, max,
 * ceil and floor functions. It then links the binary operators by priority and folds the tree into
 * one constant when it reads no variable. An IgExpression with no tree stands for zero; parse
 * errors are logged through Unity and yield the shared zero instance. A second, smaller parser
 * built on Scan accepts only one operand, or two operands joined by one operator.
 */
#define ENABLE_LOG

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

public class IgExpression
{
    /// <summary>
    /// Called for every variable occurrence each time a tree is evaluated, with the name exactly as
    /// written. Any exception it throws leaves Evaluate, and the constant folding in ParseAltImpl
    /// relies on that.
    /// </summary>
    public delegate float VariablesDelegate( string variableName );

    /// <summary>
    /// Kinds of token that Scan returns for ParseImpl; Invalid covers any character Scan does not
    /// recognize.
    /// </summary>
    private enum Token
    {
        Constant,
        Variable,
        BinaryOp,
        Invalid,
        EOF
    }

    /// <summary>
    /// Base node of the tree; its default Evaluate of 0 and MakeString of "0" are what
    /// IsBaseExpression compares against.
    /// </summary>
    private class Expr
    {
        public Expr() { }
        public virtual float Evaluate( VariablesDelegate vars ) { return 0; }
        public virtual string MakeString() { return "0"; }
    }

    private class ConstValue : Expr
    {
        private float val;

        public ConstValue( float val )
        {
            this.val = val;
        }

        public override float Evaluate( VariablesDelegate vars )
        {
            return val;
        }

        public override string MakeString()
        {
            return val.ToString();
        }
    }

    private class VariableValue : Expr
    {
        private string name;

        public VariableValue( string name )
        {
            this.name = name;
        }

        public override float Evaluate( VariablesDelegate vars )
        {
            // Asks the delegate on every evaluation and caches nothing, so the same tree can be
            // evaluated against different variable sets.
            return vars( name );
        }

        public override string MakeString()
        {
            return name;
        }
    }

    /// <summary>
    /// SetOperands supplies the operands after construction. The parser creates the node when it
    /// reads the symbol, but only knows its operands once all operators are ordered by priority.
    /// </summary>
    private class BinaryOp : Expr
    {
        protected Expr arg1;
        protected Expr arg2;

        public BinaryOp() { }

        public void SetOperands( Expr arg1, Expr arg2 )
        {
            this.arg1 = arg1;
            this.arg2 = arg2;
        }

        /// <summary>
        /// A higher value binds tighter: 1 for + and -, 2 for * and /, 3 for &lt; and &gt;. Since
        /// min and max rank above the rest, "a + b &lt; c" becomes {a+{b&lt;c}}.
        /// </summary>
        public virtual int Priority()
        {
            return 1;
        }
    }

    private class AddOp : BinaryOp
    {
        public AddOp() : base() { }

        public override float Evaluate( VariablesDelegate vars )
        {
            return arg1.Evaluate( vars ) + arg2.Evaluate( vars );
        }

        public override string MakeString()
        {
            return "{" + arg1.MakeString() + "+" + arg2.MakeString() + "}";
        }

        public override int Priority()
        {
            return 1;
        }
    }

    private class SubOp : BinaryOp
    {
        public SubOp() : base() { }

        public override float Evaluate( VariablesDelegate vars )
        {
            return arg1.Evaluate( vars ) - arg2.Evaluate( vars );
        }

        public override string MakeString()
        {
            return "{" + arg1.MakeString() + "-" + arg2.MakeString() + "}";
        }

        public override int Priority()
        {
            return 1;
        }
    }

    private class MulOp : BinaryOp
    {
        public MulOp() : base() { }

        public override float Evaluate( VariablesDelegate vars )
        {
            return arg1.Evaluate( vars ) * arg2.Evaluate( vars );
        }

        public override string MakeString()
        {
            return "{" + arg1.MakeString() + "*" + arg2.MakeString() + "}";
        }

        public override int Priority()
        {
            return 2;
        }
    }

    private class DivOp : BinaryOp
    {
        public DivOp() : base() { }

        /// <summary>
        /// Float division, so a zero divisor gives infinity or NaN instead of an exception, also
        /// when the parser folds a constant such as "1/0".
        /// </summary>
        public override float Evaluate( VariablesDelegate vars )
        {
            return arg1.Evaluate( vars ) / arg2.Evaluate( vars );
        }

        public override string MakeString()
        {
            return "{" + arg1.MakeString() + "/" + arg2.MakeString() + "}";
        }

        public override int Priority()
        {
            return 2;
        }
    }

    private class MinOp : BinaryOp
    {
        public MinOp() : base() {}
        public override float Evaluate( VariablesDelegate vars )
        {
            return Mathf.Min( arg1.Evaluate( vars ), arg2.Evaluate( vars ) );
        }

        public override string MakeString()
        {
            // Prints '<' because that is the symbol CreateBinaryOp maps to MinOp; MaxOp prints '>'
            // for the same reason.
            return "{" + arg1.MakeString() + "<" + arg2.MakeString() + "}";
        }

        public override int Priority()
        {
            return 3;
        }
    }

    private class MaxOp : BinaryOp
    {
        public MaxOp() : base() {}
        public override float Evaluate( VariablesDelegate vars )
        {
            return Mathf.Max( arg1.Evaluate( vars ), arg2.Evaluate( vars ) );
        }

        public override string MakeString()
        {
            return "{" + arg1.MakeString() + ">" + arg2.MakeString() + "}";
        }

        public override int Priority()
        {
            return 3;
        }
    }

    /// <summary>
    /// Null stands for the zero expression: Evaluate returns 0 and MakeString returns "null". Only
    /// the constructors assign it.
    /// </summary>
    private IgExpression.Expr impl;

    private IgExpression()
    {
        impl = null;
    }

    private IgExpression( Expr expr )
    {
        impl = expr;
    }

    /// <summary>
    /// Shares the other instance's tree instead of copying it.
    /// </summary>
    public IgExpression( IgExpression expr )
    {
        impl = expr.impl;
    }

    /// <summary>
    /// Shared instance with no tree, returned by ParseAltImpl on a parse error. It can be shared
    /// because impl never changes after construction.
    /// </summary>
    public static readonly IgExpression zero = new IgExpression();
    /// <summary>
    /// Parse errors raised as InvalidOperationException do not leave this method; they are logged
    /// and the zero instance is returned.
    /// </summary>
    public static IgExpression Parse( string text )
    {
        return ParseAltImpl( text );
    }

    public float Evaluate( VariablesDelegate vars )
    {
        return ( impl == null ) ? 0 : impl.Evaluate( vars );
    }

    /// <summary>
    /// Relies on MakeString: a ConstValue of 0 prints "0", so "3-3", which folds to 0, also counts
    /// as base, while "x-x" keeps its tree and does not.
    /// </summary>
    public bool IsBaseExpression()
    {
        return ( impl == null ) || ( impl.MakeString() == "0" );
    }

    public string MakeString()
    {
        return ( impl == null ) ? "null" : impl.MakeString();
    }

    /// <summary>
    /// The result evaluates as this plus expr. A side with no tree is dropped by returning the
    /// other instance itself; otherwise the new AddOp shares both trees.
    /// </summary>
    public IgExpression Add( IgExpression expr )
    {
        if ( impl == null )
            return expr;
        else if ( expr.impl == null )
            return this;

        IgExpression.AddOp opAdd = new IgExpression.AddOp();
        opAdd.SetOperands( impl, expr.impl );

        return new IgExpression( opAdd );
    }

    #region ExpressionParserImpl

    /// <summary>
    /// One token of Tokenizer; val grows one character at a time as Tokenizer extends the token.
    /// </summary>
    private class TokenData
    {
        public enum Type : int
        {
            Space,
            Constant,
            Symbol,
            Variable
        }

        public TokenData.Type type;
        public string val;

        public TokenData( TokenData.Type t )
        {
            this.type = t;
            this.val = String.Empty;
        }
    }

    /// <summary>
    /// The operand is set after construction, once ProcessExpressionOperand has parsed what follows
    /// the sign.
    /// </summary>
    private class UnaryOp : Expr
    {
        protected Expr arg;

        public UnaryOp() : base() { }

        public void SetOperand( Expr arg )
        {
            this.arg = arg;
        }
    }

    private class PositiveOp : UnaryOp
    {
        public PositiveOp() : base() {}
        public override float Evaluate( VariablesDelegate vars )
        {
            return arg.Evaluate( vars );
        }

        public override string MakeString()
        {
            return "+" + arg.MakeString();
        }
    }

    private class NegativeOp : UnaryOp
    {
        public NegativeOp() : base() {}
        public override float Evaluate( VariablesDelegate vars )
        {
            return -1 * arg.Evaluate( vars );
        }

        public override string MakeString()
        {
            return "-" + arg.MakeString();
        }
    }

    /// <summary>
    /// A binary operator waiting to be linked. operandId is the index in exprOps of the operand
    /// just right of it, so its left operand starts at operandId - 1. position is its order among
    /// the operators in the text.
    /// </summary>
    private class OperatorStore
    {
        public IgExpression.BinaryOp op;
        public int operandId = -1;
        public int position;

        public OperatorStore( IgExpression.BinaryOp o, int id )
        {
            this.op = o;
            this.operandId = id;
        }

        // this compare function has the following results (ex. {a OP b} OP c):
        // 1. (a - b) - c
        // 2. a - (b - c)    - is reversed (wait for {b - c})
        // 3. a + (b - c)    - not reversed (wait for {b - c})
        // 4. (a * b) - c
        // 5. a * (b - c)    - not reversed (wait for {b - c})
        // 6. (a - b) * c
        // 7. a - (b * c)    - is reversed (don't compute {a - b})
        public static int Compare( OperatorStore a, OperatorStore b )
        {
            // Sorts higher Priority first and, on a tie, the earlier operator first. Example: a =
            // MulOp, b = AddOp gives 1 - 2 = -1, so the multiplication is built before the
            // addition.
            int priorityDiff = b.op.Priority() - a.op.Priority();

            if ( priorityDiff != 0 )
                return priorityDiff;

            return a.position - b.position;
        }
    }

    /// <summary>
    /// Thrown only by the delegate passed in ParseAltImpl, to stop constant folding as soon as a
    /// variable is read.
    /// </summary>
    private class VariableException : System.Exception
    {
        public VariableException() { }
    }

    /// <summary>
    /// Gets the unevaluated argument nodes, so each lambda in CreateFunction evaluates them against
    /// the caller's variables.
    /// </summary>
    private delegate float Function( Expr[] args, VariablesDelegate vars );

    /// <summary>
    /// Function call node. ProcessExpressionOperand checks the argument count against numberArgs
    /// before calling SetOperands, which is why the lambdas index args[0] and args[1] without
    /// checks.
    /// </summary>
    private class FunctionOp : Expr
    {
        public string name {get; private set;}
        public int numberArgs {get; private set;}
        private Expr[] args = null;
        private Function function;

        public FunctionOp( string name, Function function, int numberArgs ) : base()
        {
            this.name = name;
            this.function = function;
            this.numberArgs = numberArgs;
        }

        public void SetOperands( Expr[] args )
        {
            this.args = args;
        }

        public override float Evaluate( VariablesDelegate vars )
        {
            return function( args, vars );
        }

        public override string MakeString()
        {
            System.Text.StringBuilder str = new System.Text.StringBuilder();
            str.Append( name );
            str.Append( "(" );

            if ( args != null )
            {
                for ( int iArg = 0; iArg < args.Length; iArg++ )
                {
                    if ( iArg > 0 )
                    {
                        str.Append( "," );
                    }

                    str.Append( args[iArg].MakeString() );
                }
            }

            str.Append( ")" );

            return str.ToString();
        }
    }

    /// <summary>
    /// Keeps an explicit group from the text so MakeString reprints the parentheses. The grouping
    /// itself comes from parsing the bracketed tokens as one operand; evaluation just passes
    /// through.
    /// </summary>
    private class BracketsOp : Expr
    {
        private Expr expr;
        public BracketsOp( Expr expr ) : base() { this.expr = expr; }
        public override float Evaluate( VariablesDelegate vars )
        {
            return expr.Evaluate( vars );
        }

        public override string MakeString()
        {
            return "(" + expr.MakeString() + ")";
        }
    }

    /// <summary>
    /// Only + and - have a unary form; null for any other symbol makes ProcessExpressionOperand
    /// throw "Unknown operator".
    /// </summary>
    private static UnaryOp CreateUnaryOp(string op)
    {
        if (op == "+")
            return new IgExpression.PositiveOp();
        else if (op == "-")
            return new IgExpression.NegativeOp();

        return null;
    }

    /// <summary>
    /// Returns null for symbols such as "(" or "," so callers can report them. Each call yields a
    /// fresh node, because SetOperands later writes into it.
    /// </summary>
    private static BinaryOp CreateBinaryOp( string op )
    {
        if ( op == "+" )
            return new IgExpression.AddOp();
        else if ( op == "-" )
            return new IgExpression.SubOp();
        else if ( op == "*" )
            return new IgExpression.MulOp();
        else if ( op == "/" )
            return new IgExpression.DivOp();
        else if ( op == "<" )
            return new IgExpression.MinOp();
        else if ( op == ">" )
            return new IgExpression.MaxOp();

        return null;
    }

    /// <summary>
    /// Names are matched case-sensitively; an unknown name gives null, and the identifier is then
    /// read as a variable.
    /// </summary>
    private static FunctionOp CreateFunction( string name )
    {
        if (name == "min")
            return new IgExpression.FunctionOp(name, (args,vars) => Mathf.Min( args[0].Evaluate(vars), args[1].Evaluate(vars) ), 2 );
        else if (name == "max")
            return new IgExpression.FunctionOp(name, (args,vars) => Mathf.Max( args[0].Evaluate(vars), args[1].Evaluate(vars) ), 2 );
        else if (name == "ceil")
            return new IgExpression.FunctionOp(name, (args,vars) => Mathf.Ceil( args[0].Evaluate(vars) ), 1 );
        else if (name == "floor")
            return new IgExpression.FunctionOp(name, (args,vars) => Mathf.Floor( args[0].Evaluate(vars) ), 1 );

        return null;
    }

    /// <summary>
    /// Reads one token per call from the reader. Whitespace and both parentheses are skipped, so
    /// brackets carry no meaning for ParseImpl. A call that starts with no input left returns EOF
    /// with null data.
    /// </summary>
    private static Token Scan( ref StringReader reader, out String data )
    {
        data = "";

        char ch = ' ';

        // ch starts as a space, so at least one character is read when any remains. The loop stops
        // on the first character that is neither whitespace nor a parenthesis, or at the end of
        // input.
        while ( ( reader.Peek() != -1 ) && ( char.IsWhiteSpace( ch ) || ( ch == '(' ) || ( ch == ')' ) ) )
        {
            ch = (char)reader.Read();
        }

        // Reached when only whitespace was left. A final parenthesis is not whitespace, so it
        // falls through and ends as Invalid.
        if ( ( reader.Peek() == -1 ) && ( char.IsWhiteSpace( ch ) ) )
        {
            data = null;
            return Token.EOF;
        }

        if ( char.IsLetter( ch ) )
        {
            data += ch;

            // At the end of input Peek returns -1, which casts to a character that is neither
            // letter, digit nor underscore, so the loop stops.
            while ( char.IsLetterOrDigit( (char)reader.Peek() ) || ( (ushort)reader.Peek() == '_' ) )
            {
                data += (char)reader.Read();
            }

            return Token.Variable;
        }

        // A sign directly followed by a digit is read as part of the number, so "-3" is one
        // Constant token rather than an operator.
        if ( char.IsDigit( ch ) || ( ( ch == '-' || ch == '+' ) && char.IsDigit( (char)reader.Peek() ) ) )
        {
            // in case ch == '+' (the number is like "+3.2f") we don't add '+' into constant string
            // because C# will parse "+3.2f" wrongly to Single.PositiveInfinity
            if ( ch != '+' )
                data += ch;

            // Takes digits and any number of dots; the number format is checked only when
            // IgUtils.ParseFloat reads the text in ParseImpl.
            while ( char.IsDigit( (char)reader.Peek() ) || ( (ushort)reader.Peek() == '.' ) )
            {
                data += (char)reader.Read();
            }

            return Token.Constant;
        }

        if ( ( ch == '-' ) ||
             ( ch == '+' ) ||
             ( ch == '*' ) ||
             ( ch == '/' ) ||
             ( ch == '<' ) ||
             ( ch == '>' ) )
        {
            data += ch;
            return Token.BinaryOp;
        }

        data = null;
        return Token.Invalid;
    }

    /// <summary>
    /// Parses only a single operand, or two operands joined by one operator, from the first three
    /// Scan tokens; each operand may be a constant or a variable. Any other shape throws
    /// InvalidOperationException naming the text.
    /// </summary>
    private static IgExpression ParseImpl( string text )
    {
        StringReader reader = new StringReader( text );

        string token1Data;
        Token token1 = Scan( ref reader, out token1Data );
        string token2Data;
        Token token2 = Scan( ref reader, out token2Data );
        string token3Data;
        Token token3 = Scan( ref reader, out token3Data );

        if ( ( ( token1 == Token.Variable ) || ( token1 == Token.Constant ) ) && ( token3 == Token.EOF ) )
        {
            // one token expression support
            if ( token1 == Token.Variable )
                return new IgExpression( new IgExpression.VariableValue( token1Data ) );
            else
                return new IgExpression( new IgExpression.ConstValue( IgUtils.ParseFloat( token1Data ) ) );
        }
        else if ( ( ( token1 == Token.Variable ) || ( token1 == Token.Constant ) ) && ( token2 == Token.BinaryOp ) && ( ( token3 == Token.Variable ) || ( token3 == Token.Constant ) ) )
        {
            // two tokens expression support
            IgExpression.Expr arg1Expr;
            if ( token1 == Token.Variable )
                arg1Expr = new IgExpression.VariableValue( token1Data );
            else
                arg1Expr = new IgExpression.ConstValue( IgUtils.ParseFloat( token1Data ) );

            IgExpression.Expr arg2Expr;
            if ( token3 == Token.Variable )
                arg2Expr = new IgExpression.VariableValue( token3Data );
            else
                arg2Expr = new IgExpression.ConstValue( IgUtils.ParseFloat( token3Data ) );

            // Scan returns an operator as one character, so the first character is the whole
            // symbol.
            IgExpression.BinaryOp opNode = CreateBinaryOp( token2Data.Substring( 0 , 1 ) );
            if ( opNode == null )
            {
                throw new System.InvalidOperationException( "Can't parse expression: " + text );
            }

            opNode.SetOperands( arg1Expr, arg2Expr );

            return new IgExpression( opNode );
        }

        throw new System.InvalidOperationException( "Can't parse expression: " + text );
    }
    #endregion ExpressionParserImpl

    #region ExpressionAltParserImpl

    /// <summary>
    /// Splits the text into Space, Constant, Variable and Symbol tokens in one pass, extending the
    /// last token when a character continues it. Returns null for a letter right after a number
    /// ("2x"), a dot right after a name ("a.5") or a second dot in a number ("1.2.3").
    /// </summary>
    private static List<TokenData> Tokenizer( StringReader reader )
    {
        List<TokenData> tokens = new List<TokenData>();

        // Starting with a Space token means tokens.Last() always exists and leading whitespace
        // adds no token.
        tokens.Add( new TokenData( TokenData.Type.Space ) );

        while ( true )
        {
            int c = reader.Read();

            if ( c == -1 )
                break;

            char ch = (char)c;

            // Whitespace runs collapse into one Space token. This also splits "1 2" into two
            // Constant tokens, which ProcessExpression then rejects with "Expected operator".
            if ( char.IsWhiteSpace( ch ) )
            {
                if ( tokens.Last().type != TokenData.Type.Space )
                {
                    tokens.Add( new TokenData( TokenData.Type.Space ) );
                }
            }
            else if ( char.IsLetter( ch ) || ch == '_' )
            {
                if ( tokens.Last().type == TokenData.Type.Constant ) // wrong syntax, constant can't be followed by variable name
                    return null;

                if ( tokens.Last().type != TokenData.Type.Variable )
                {
                    tokens.Add( new TokenData( TokenData.Type.Variable ) );
                }

                tokens.Last().val += ch;
            }
            else if ( char.IsDigit( ch ) )
            {
                // Digits after a name extend it, so "x1" is one variable; after a Space or Symbol
                // they start a new constant.
                if ( ( tokens.Last().type != TokenData.Type.Constant ) &&
                     ( tokens.Last().type != TokenData.Type.Variable ) )
                {
                    tokens.Add( new TokenData( TokenData.Type.Constant ) );
                }

                tokens.Last().val += ch;
            }
            else if ( ch == '.' )
            {
                if ( tokens.Last().type == TokenData.Type.Variable ) // wrong syntax, variable can't be followed by constant
                    return null;

                // A dot may start a constant, as in ".5", or continue a constant that has no dot
                // yet.
                if ( tokens.Last().type != TokenData.Type.Constant )
                {
                    tokens.Add( new TokenData( TokenData.Type.Constant ) );
                }
                else if ( tokens.Last().val.Contains( "." ) ) // wrong syntax, constant can contain only 1 dot
                    return null;

                tokens.Last().val += ch;
            }
            else if ( ch == '+' ||
                      ch == '-' ||
                      ch == '*' ||
                      ch == '/' ||
                      ch == '(' ||
                      ch == ')' ||
                      ch == '<' ||
                      ch == '>' ||
                      ch == ',' )
            {
                // Every symbol is its own one-character token, so "--" gives two tokens. A
                // character not handled above is skipped without ending the current token, so
                // "a#b" yields one variable "ab".
                tokens.Add( new TokenData( TokenData.Type.Symbol ) );
                tokens.Last().val += ch;
            }
        }

        return tokens;
    }


    // returns id of nonspace token or end if all tokens are spaces
    private static int SkipSpaces( List<TokenData> tokens, int begin, int end )
    {
        for ( ; begin != end; begin++ )
        {
            if ( tokens[ begin ].type != TokenData.Type.Space )
                break;
        }

        return begin;
    }

    /// <summary>
    /// Parses the tokens from beginId up to endId into one tree. It stops early at a ')' when
    /// waitBracketEnd is set, or at a ',' when waitComma is set, and sets bracketEndId to the index
    /// just past that symbol, or to -1 when the range ran out. Returns null for an empty range or
    /// when a ')' or ',' comes where an operand belongs; throws InvalidOperationException for other
    /// syntax errors.
    /// </summary>
    private static Expr ProcessExpression( List<TokenData> tokens, int beginId, int endId, bool waitBracketEnd, bool waitComma, out int bracketEndId )
    {
        // we need 3 pointers (id) - begin, after last, and  after end bracket

        bracketEndId = -1;

        int i = SkipSpaces( tokens, beginId, endId );
        if ( i == endId ) // empty expression
            return null;

        // Trims trailing spaces, so reaching iEnd means no tokens are left, not just whitespace.
        int iEnd = endId;
        for ( ; i != iEnd; iEnd-- )
        {
            if ( tokens[ iEnd - 1 ].type != TokenData.Type.Space )
                break;
        }

        // Operands in text order and the binary operators between them. Operators find their
        // operands through operandId, not through their list position, because binOps is sorted
        // later.
        List<Expr> exprOps = new List<Expr>();
        List<OperatorStore> binOps = new List<OperatorStore>();
        {

            while ( true )
            {
                if ( i == iEnd )
                    throw new System.InvalidOperationException( "Expected operand or unary operator" );

                // check another limitations
                if ( ( tokens[ i ].type == TokenData.Type.Symbol ) &&
                        ( tokens[ i ].val == ")" ) )
                {
                    // A ')' or ',' where an operand belongs is accepted only at a level that waits
                    // for it, as in "()" or "min(,1)". It gives null, with bracketEndId set past
                    // it.
                    if ( waitBracketEnd == false )
                        throw new System.InvalidOperationException( "Unexpected symbol ')'" );
                    else
                    {
                        bracketEndId = i + 1;
                        return null;
                    }
                }

                if ( ( tokens[ i ].type == TokenData.Type.Symbol ) &&
                    ( tokens[ i ].val == "," ) )
                {
                    if ( waitComma == false )
                        throw new System.InvalidOperationException( "Unexpected symbol ','" );
                    else
                    {
                        bracketEndId = i + 1;
                        return null;
                    }
                }

                // Reads one full operand, including a leading sign, a bracketed group or a
                // function call, and moves i past it and any spaces after it.
                Expr expr = ProcessExpressionOperand( tokens, i, iEnd, out i );

                if ( expr == null )
                    return null;

                exprOps.Add( expr );

                i = SkipSpaces( tokens, i, iEnd );
                if ( i == iEnd )
                    break;

                // The first ')' at this level ends the level; tokens after it belong to the
                // caller, which continues from bracketEndId.
                if ( ( tokens[ i ].type == TokenData.Type.Symbol ) &&
                     ( tokens[ i ].val == ")" ) )
                {
                    if ( waitBracketEnd == false )
                        throw new System.InvalidOperationException( "Unexpected symbol ')'" );
                    else
                    {
                        bracketEndId = i + 1;
                        break;
                    }
                }

                if ( ( tokens[ i ].type == TokenData.Type.Symbol ) &&
                     ( tokens[ i ].val == "," ) )
                {
                    if ( waitComma == false )
                        throw new System.InvalidOperationException( "Unexpected symbol ','" );
                    else
                    {
                        bracketEndId = i + 1;
                        break;
                    }
                }

                if ( tokens[ i ].type != TokenData.Type.Symbol )
                    throw new System.InvalidOperationException( "Expected operator" );

                BinaryOp op = null;
                // Any symbol other than the six operators fails here, for example the "(" after an
                // unknown name in "foo(1)".
                i = ProcessBinaryOperator( tokens, i, endId, out op );

                if ( op == null )
                    throw new System.InvalidOperationException( String.Format( "Unexpected symbol {0}", tokens[ i ].val ) );

                // operandId is the index the next operand will take, that is, the right-hand side
                // of this operator.
                binOps.Add( new OperatorStore( op, exprOps.Count() ) );
            }
        }

        // With no operator, the single operand is the whole expression.
        if ( binOps.Count() == 0 )
            return exprOps.Last();

        // position matters only for breaking ties, so it stays unset when there is one operator.
        if ( binOps.Count() > 1 )
        {
            // set store positions and reorder binary operators using custom algorithm
            for ( int outerId = 0; outerId < binOps.Count(); outerId++ )
            {
                binOps[ outerId ].position = outerId;
            }

            binOps.Sort( OperatorStore.Compare );
        }

        // Builds nodes in sorted order. For "a - b * c", the MulOp (operandId 2) first takes b and
        // c into slot 1 and clears slot 2. Then the SubOp (operandId 1) takes a from slot 0 and
        // the product from slot 1, giving {a-{b*c}}.
        Expr result = null;
        for ( int binId = 0; binId < binOps.Count(); binId++ )
        {
            OperatorStore storage = binOps[ binId ];

            // Walks left past slots already merged into earlier nodes, to reach the tree that now
            // holds the left operand.
            int arg1Id = storage.operandId - 1;
            while ( true )
            {
                if ( arg1Id < 0 )
                    return null;

                if ( exprOps[ arg1Id ] != null )
                    break;

                arg1Id--;
            }

            int arg2Id = storage.operandId;
            while ( true )
            {
                if ( arg2Id >= exprOps.Count() )
                    return null;

                if ( exprOps[ arg2Id ] != null )
                    break;

                arg2Id++;
            }

            storage.op.SetOperands( exprOps[ arg1Id ], exprOps[ arg2Id ] );
            exprOps[ arg1Id ] = storage.op;

            // Clearing the right slot leaves the combined node only in the left slot, so later
            // operators on either side find it through the null-skipping scans.
            exprOps[ arg2Id ] = null;

            // The operator built last is the lowest-priority one, the rightmost among equals, and
            // its node ends up holding every other node, so it is the root.
            result = storage.op;
        }

        return result;
    }

    /// <summary>
    /// Returns the index after the symbol together with the new operator, or beginId with op null
    /// when the token is not a known binary symbol.
    /// </summary>
    private static int ProcessBinaryOperator( List<TokenData> tokens, int beginId, int endId, out BinaryOp op )
    {
        op = null;
        int i = beginId;

        if ( tokens[ i ].type != TokenData.Type.Symbol )
            return beginId;

        op = CreateBinaryOp( tokens[ i ].val );
        if ( op == null )
            return beginId;

        i = beginId + 1;
        return i;
    }

    private static int ProcessUnaryOperator( List<TokenData> tokens, int beginId, int endId, out UnaryOp op )
    {
        op = null;
        int i = beginId;

        if (tokens[ i ].type != TokenData.Type.Symbol)
            return beginId;

        op = CreateUnaryOp( tokens[ i ].val );
        if ( op == null)
            return beginId;

        i = beginId + 1;
        return i;
    }

    /// <summary>
    /// Parses one operand starting at beginId and sets afterId to the first non-space token after
    /// it. Handles bracketed groups, unary signs, constants, function calls and variables,
    /// recursing for nested brackets and signs.
    /// </summary>
    private static Expr ProcessExpressionOperand( List<TokenData> tokens, int beginId, int endId, out int afterId )
    {
        int i = SkipSpaces( tokens, beginId, endId );

        afterId = i;

        if ( i == endId )
            throw new System.InvalidOperationException( "Expected operand or unary operator" );

        if ( tokens[ i ].type == TokenData.Type.Symbol )
        {
            if ( tokens[ i ].val == "(" )
            {
                int brackedEndId;
                // The group is parsed as its own expression that must end at a ')'. A ',' inside
                // plain brackets throws, since waitComma is false.
                Expr expr = ProcessExpression( tokens, i + 1, endId, true, false, out brackedEndId );

                // Null here comes from empty brackets "()" and is passed up unchanged.
                if ( expr == null)
                    return null;

                if ( brackedEndId == -1 )
                    throw new System.InvalidOperationException( "Not found pair bracket ')'" );

                afterId = brackedEndId;

                return new IgExpression.BracketsOp( expr );
            }
            else // maybe unary operator
            {
                UnaryOp uOp;
                int afterUnOpId = ProcessUnaryOperator( tokens, i, endId, out uOp );

                if ( uOp == null)
                    throw new System.InvalidOperationException( String.Format( "Unknown operator {0}", tokens[ i ].val ) );

                i = afterUnOpId;

                // Recursion lets signs stack and apply to groups, as in "--a" or "-(a+b)". A sign
                // takes only the next operand, so "-a*b" is {-a*b} with the sign on a alone.
                Expr opd = ProcessExpressionOperand( tokens, i, endId, out afterId );

                if ( opd == null )
                    return null;

                uOp.SetOperand( opd );

                return uOp;
            }

        }

        // used to create our expression object
        Expr expressionResult = null;

        if ( tokens[ i ].type == TokenData.Type.Constant )
        {
            // Parsed with the invariant culture, so the decimal separator is always a dot; a lone
            // "." fails and throws.
            float value;
            // check error
            if ( !float.TryParse( tokens[ i ].val, NumberStyles.Float, CultureInfo.InvariantCulture, out value ) )
                throw new System.InvalidOperationException( String.Format( "Illegal number format {0}", tokens[ i ].val ) );

            expressionResult = new ConstValue( value );

            i++;
        }
        else if ( tokens[ i ].type == TokenData.Type.Variable )
        {
            // A name followed, after optional spaces, by "(" is a call only when CreateFunction
            // knows the name.
            int beginIdAfterSpaces = SkipSpaces( tokens, i + 1, endId );

            // check whether it is function, parse it if it is
            if ( beginIdAfterSpaces < endId )
            {
                if ( tokens[beginIdAfterSpaces].type == TokenData.Type.Symbol && tokens[beginIdAfterSpaces].val == "(" )
                {
                    FunctionOp func = CreateFunction( tokens[ i ].val );

                    if ( func != null )
                    {
                        List<Expr> funcArgs = new List<Expr>();

                        // Each pass parses one argument up to the next ',' or ')' at this level;
                        // the loop ends after the argument closed by ')'.
                        i = beginIdAfterSpaces + 1;
                        while ( true )
                        {
                            int newBracketEndId;
                            var argExpr = ProcessExpression( tokens, i, endId, true, true, out newBracketEndId );

                            if ( newBracketEndId == -1 )
                                throw new System.InvalidOperationException( "Not found pair bracket ')'" );

                            i = newBracketEndId;

                            // The symbol just before newBracketEndId tells whether a ',' or the
                            // closing ')' ended the argument.
                            bool hasComma = tokens[newBracketEndId-1].val == ",";

                            if ( argExpr == null )
                            {
                                // An empty argument before a comma, as in "min(,1)", throws here.
                                // One before ')', as in "min()" or "min(1,)", is dropped, and the
                                // count check below rejects the call.
                                if ( hasComma )
                                    throw new System.InvalidOperationException( "Empty function operand" );
                            }
                            else
                                funcArgs.Add( argExpr );

                            if ( hasComma == false )
                                break;
                        }

                        if ( funcArgs.Count != func.numberArgs )
                            throw new System.InvalidOperationException( "Invalid number function arguments: " + func.name );

                        func.SetOperands( funcArgs.ToArray() );

                        afterId = SkipSpaces( tokens, i, endId );

                        return func;
                    }
                }
            }

            // Not a call: the name is a variable even if "(" follows, and that "(" then fails as
            // an operator in ProcessExpression.
            expressionResult = new IgExpression.VariableValue( tokens[ i ].val );

            i++;
        }
        else
        {
            return null;
        }

        afterId = SkipSpaces( tokens, i, endId );

        return expressionResult;

    }

    /// <summary>
    /// Runs the alternative parser and catches its InvalidOperationException. A null from Tokenizer
    /// is turned into such an exception, so it is logged the same way.
    /// </summary>
    private static IgExpression ParseAltImpl( string text )
    {
        try
        {
            StringReader reader = new StringReader( text );
            List<TokenData> tokens = Tokenizer( reader );

            if ( tokens == null ) // syntax error
                throw new System.InvalidOperationException( "Syntax error" );

            int dummy;
            // The top level waits for neither ')' nor ',', so a stray one throws; the bracket end
            // index is not needed.
            Expr expr = ProcessExpression( tokens, 0, tokens.Count, false, false, out dummy );

            // try to convert expression to constant (when it is possible, ex. 2+7 => 9, min(1,2) => 1)
            if ( expr != null )
            {
                try
                {
                    // The delegate throws on the first variable read, so only variable-free trees
                    // are replaced. "2*3+1" becomes the constant 7 and loses its structure in
                    // MakeString, while "x+1" keeps its tree.
                    float value = expr.Evaluate( ( string v ) => { throw new VariableException(); } );

                    expr = new ConstValue( value );
                }
                catch ( VariableException )
                {
                    // ok that's mean how conversion is impossible
                }
            }

            // expr is null for empty or whitespace-only text, giving an expression that evaluates
            // to 0 without any logged error.
            return new IgExpression( expr );
        }
        catch ( InvalidOperationException exc )
        {
            // Logs the text with the message, then returns the shared zero instance, which
            // evaluates to 0.
            Debug.LogError( String.Format( "Can't parse expression: {0} Error: {1}", text, exc.Message ) );
            return IgExpression.zero;
        }
    }

    #endregion ExpressionAltParserImpl
}
