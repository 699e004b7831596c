/*
 * Converts arbitrage expressions between token lists and binary trees. Infix tokens become a tree
 * through operator and operand stacks, and a '|'-separated prefix string becomes a tree by
 * recursion. A tree can be written back in prefix order, and prefix tokens can be turned straight
 * into infix tokens with brackets where precedence needs them. Only + - * / are operators, and
 * every other token is an operand. Infix strings built here separate tokens with single spaces, so
 * operands must not contain spaces.
 */
using System;
using System.Collections.Generic;

namespace GalvaRia.Business.DiyArbitrage
{
    /// <summary>
    /// 表达式解析，用来生成表达式树
    /// </summary>
    public class ExpressionParse
    {
        private const char _whiteSpace = ' ';
        
        //中缀表达式转表达式树
        public static TreeNode ParseExpressionByInfix(List<string> tokens)
        {
            // Malformed input, such as an operator with fewer than two operands, makes Pop on an
            // empty stack throw InvalidOperationException.
            Stack<char> operators = new Stack<char>();
            Stack<TreeNode> operands = new Stack<TreeNode>();
            for (int i = 0; i <= tokens.Count - 1; i++)
            {
                var token = tokens[i].ToString().Trim();
                if (string.IsNullOrEmpty(token)) continue;
                if (IsOperator(token))
                {
                    // Operators of equal or higher precedence are popped first, so equal levels
                    // group from the left: A - B + C becomes (A-B)+C. '(' has precedence 0 and is
                    // never popped here.
                    while (operators.Count > 0 && GetPrecedence(operators.Peek()) >= GetPrecedence(token[0]))
                    {
                        TreeNode right = operands.Pop();
                        TreeNode left = operands.Pop();
                        char op = operators.Pop();
                        TreeNode node = new TreeNode();
                        node.Value = op.ToString();
                        node.Right = right;
                        node.Left = left;
                        operands.Push(node);
                    }
                    operators.Push(token[0]);
                }
                else if (token[0] == '(')
                {
                    operators.Push(token[0]);
                }
                else if (token[0] == ')')
                {
                    while (operators.Count > 0 && operators.Peek() != '(')
                    {
                        TreeNode right = operands.Pop();
                        TreeNode left = operands.Pop();
                        char op = operators.Pop();
                        TreeNode node = new TreeNode();
                        node.Value = op.ToString();
                        node.Right = right;
                        node.Left = left;
                        operands.Push(node);
                    }
                    operators.Pop(); // Remove the opening parenthesis
                }
                else
                {
                    TreeNode node = new TreeNode();
                    node.Value = token;
                    operands.Push(node);
                }
            }
                    
            while (operators.Count > 0)
            {
                TreeNode right = operands.Pop();
                TreeNode left = operands.Pop();
                char op = operators.Pop();
                TreeNode node = new TreeNode();
                node.Value = op.ToString();
                node.Right = right;
                node.Left = left;
                operands.Push(node);
            }
            
            return operands.Pop();
        }
        
        
        //前缀表达式封装到数组中 转化为树结构
        public static TreeNode ParseExpressionByPrefix(string prefixExpression, char splitChar = '|')
        {
            string[] tokens = prefixExpression.Split(splitChar);
            int index = 0;
            return BuildTree(tokens, ref index);
        }
        
        //获取前缀遍历
        public static void GetPrefixOrder(TreeNode node, List<string> resultList)
        {
            // Visits the root, then the left subtree, then the right; null children add nothing.
            if (node != null)
            {
                resultList.Add(node.Value);
                GetPrefixOrder(node.Left, resultList);
                GetPrefixOrder(node.Right, resultList);
            }
        }
        
        public static bool IsOperator(string c)
        {
            return c == "+" || c == "-" || c == "*" || c == "/";
        }

        public static bool IsBracket(string c)
        {
            return c == "(" || c == ")";
        }
        

        /// <summary>
        /// An operator takes the next two subtrees as Left and Right, and a child is null if the
        /// tokens run out.
        /// </summary>
        private static TreeNode BuildTree(string[] tokens, ref int index)
        {
            if (index >= tokens.Length)
                return null;

            TreeNode node = new TreeNode()
            {
                Value = tokens[index++].ToString()
            };
            if (IsOperator(node.Value))
            {
                node.Left = BuildTree(tokens, ref index);
                node.Right = BuildTree(tokens, ref index);
            }

            return node;
        }
        private static int GetPrecedence(char op)
        {
            switch (op)
            {
                case '+':
                case '-':
                    return 1;
                case '*':
                case '/':
                    return 2;
                default:
                    return 0;
            }
        }
        
        //前缀表达转换为中缀表达
        public static List<string>? PrefixToInfix(List<string> prefixArr)
        {
            //创建一个栈，无需大小
            Stack<string> stack = new Stack<string>();
            // Scanning runs right to left. When an operator comes up, it pops its left operand,
            // then its right operand, and pushes "left op right". Example: - A + B C gives A - ( B
            // + C ), returned split on spaces.
            int len = prefixArr.Count;
            //从右至左扫描，将prefix表达式压入栈
            for (int i = len - 1; i >= 0; i--)
            {
                var t = prefixArr[i];
                //如果是个数，压入栈
                if (IsOperator(t) == false)
                {
                    stack.Push(t);
                }
                else
                {
                    //运算符： pop两次
                    var operand1 = stack.Pop();
                    var operand2 = stack.Pop();
                    //给元素添加空格
                    if (IsNeedBracket(operand1, t))
                    {
                        operand1 = $"({_whiteSpace}{operand1}{_whiteSpace})";
                    }
                    if (IsNeedBracket(operand2, t))
                    {
                        operand2 = $"({_whiteSpace}{operand2}{_whiteSpace})";
                    }
                    var s  = $"{operand1}{_whiteSpace}{t}{_whiteSpace}{operand2}";
                    //构成中缀表达式 再压入栈
                    stack.Push(s);
                }
            }
            var perfixStr = stack.Pop();
            
            return perfixStr.Split(_whiteSpace).ToList();
        }

        //operand1 括号的根据乘除或负号添加
        private static bool IsNeedBracket(string operand1, string oprator)
        {
            // Wraps an operand that has a top-level operator binding more loosely than the new
            // one: + or - under "*", "/" or "-", and any operator under "/". Both operands use
            // this test, so A + B on the left of "-" is wrapped too.
            var operand1Items = operand1.Split(_whiteSpace);
            bool needBracket = false;
            //乘除 上个操作符含有加减
            //正负号 同级减法添加括号
            if ((oprator == "*" || oprator == "/") &&
                operand1Items.Any(r => IsOperator(r) && GetPrecedence(r[0]) < GetPrecedence('*')) ||
                (oprator == "-") && operand1Items.Any(r => IsOperator(r) && GetPrecedence(r[0]) == GetPrecedence('-')) ||
                oprator == "/" && operand1Items.Any(r => IsOperator(r)))
            {
                needBracket = false;
                int depth = 0;
                // ')' raises the depth and '(' lowers it, so operators inside existing brackets
                // are ignored.
                for (int i = operand1Items.Length - 1; i >= 0; --i)
                {
                    if (operand1Items[i] == ")")
                    {
                        depth++;
                    }
                    else if (operand1Items[i] == "(")
                    {
                        depth--;
                    }
                    else if (depth == 0 && IsOperator(operand1Items[i]) &&
                             (oprator == "/" || GetPrecedence(operand1Items[i][0]) < GetPrecedence('*')))
                    {
                        needBracket = true;
                        break;
                    }
                }
            }
            return needBracket;
        }
    }

    /// <summary>
    /// Value holds an operator or operand token; leaves have null Left and Right.
    /// </summary>
    public class TreeNode
    {
        public string Value { get; set; }
        public TreeNode Left { get; set; }
        
        public TreeNode Right { get; set; }
    }
}
