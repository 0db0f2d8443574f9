/*
 * Describes one column condition or assignment: a comparison, an arithmetic or bitwise operator, a
 * value and an Or-group flag. WhereItemSqlGet turns a dictionary of these, keyed by column name,
 * into a where clause. It appends the clause text to the caller's StringBuilder and registers each
 * value in a NameObjectCollection under auto_N, where N is the item's 1-based position in the
 * dictionary, so the placeholders in the text and the stored values line up. TableMapping passes
 * its where, insert and update dictionaries through these instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

namespace DBHelper
{
    public sealed class SqlExpression
    {
        #region Feild

        /// <summary>
        /// This backing state is set only by the constructors and exposed read-only through
        /// Condition, Operate, CheckValue and Value. OrLinkFlag, by contrast, is a public field
        /// that starts as None, because None is that enum's zero value.
        /// </summary>
        private SqlCondition _condition { get; set; }
        private SqlOperate _operate { get; set; }
        private int _checkvalue { get; set; }
        private object _value { get; set; }

        /// <summary>
        /// Or逻辑链连标志,对Condition为Equal下的条件链连有效(默认为And)
        /// </summary>
        public SqlWhereOrLink OrLinkFlag;
        #endregion

        #region Instance

        public SqlCondition Condition
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return this._condition; }
        }

        public int CheckValue
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return this._checkvalue; }
        }

        public SqlOperate Operate
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return this._operate; }
        }

        public object Value
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return this._value; }
        }
        #endregion

        #region BaseCode

        /// <summary>
        /// A bare value means an equality test with no operator and a check value of 0. The other
        /// constructors change only the parts they take as arguments.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public SqlExpression(object value)
        {
            this._value = value;
            this._condition = SqlCondition.Equal;
            this._operate = SqlOperate.None;
            this._checkvalue = 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public SqlExpression(SqlCondition condition,
            object value)
        {
            this._value = value;
            this._condition = condition;
            this._operate = SqlOperate.None;
            this._checkvalue = 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public SqlExpression(SqlOperate operate,
            object value)
        {
            this._condition = SqlCondition.Equal;
            this._operate = operate;
            this._checkvalue = 0;
            this._value = value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public SqlExpression(SqlCondition condition, SqlOperate operate,
            object value)
        {
            this._condition = condition;
            this._operate = operate;
            this._checkvalue = 0;
            this._value = value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public SqlExpression(SqlCondition condition, int checkvalue, SqlOperate operate,
            object value)
        {
            this._condition = condition;
            this._operate = operate;
            this._checkvalue = checkvalue;
            this._value = value;
        }

        /// <summary>
        /// Derives the operator as a power of two cast to SqlOperate: checkvalue 0 gives 1 (Add)
        /// and checkvalue 1 gives 2 (Reduce). When isequal is false, the check value becomes 0 and
        /// the value becomes null, so only the operator is kept.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public SqlExpression(int checkvalue, bool isequal, int value)
        {
            this._condition = SqlCondition.Equal;
            this._operate = (SqlOperate)((int)Math.Pow(2, checkvalue));
            this._checkvalue = (isequal) ? value : 0;
            this._value = (isequal) ? (object)value : null;
        }

        #endregion

        #region Function

        /// <summary>
        /// When whereitems is empty, nothing is appended and no values are added; a null dictionary
        /// throws NullReferenceException on Count. Items are written in the dictionary's
        /// enumeration order, and that order decides which items fall between an OrBegin marker and
        /// an OrEnd marker.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void WhereItemSqlGet(Dictionary<string, SqlExpression> whereitems,
            ref StringBuilder sql,
            ref NameObjectCollection objs)
        {
            if (whereitems.Count > 0)
            {
                sql.Append(" where ");

                // index numbers every item from 1, which gives each one a distinct auto_N name.
                // orindex counts the items inside the current Or group and is 0 outside a group.
                int index = 0;
                int orindex = 0;
                foreach (var item in whereitems)
                {
                    index++;

                    // An OrBegin item opens a group, and every following item stays in it until an
                    // item flagged OrEnd closes it. Example: a, b(OrBegin), c and d(OrEnd), e, all
                    // Equal, produce " where [a]=$auto_1 and ([b]=@auto_2 or [c]=@auto_3 or
                    // [d]=@auto_4)  and [e]=$auto_5".
                    if (item.Value.OrLinkFlag == SqlWhereOrLink.OrBegin
                        || orindex > 0)
                    {
                        orindex++;
                        if (orindex == 1)
                        {
                            // The parenthesis opens only on the first item of a group. An OrBegin
                            // flag met while a group is already open only raises orindex and adds
                            // no second parenthesis.
                            sql.AppendFormat("(");
                        }
                        sql.AppendFormat("[{0}]", item.Key);
                    }
                    else
                    {
                        sql.AppendFormat("[{0}]", item.Key);
                    }

                    // Placeholders inside an Or group take the "@" prefix and placeholders outside
                    // take "$". The placeholder name always ends in auto_ and the item's index,
                    // matching the key added to objs below.
                    switch (item.Value.Condition)
                    {
                        case SqlCondition.Equal:
                            sql.AppendFormat("={0}", string.Format("{0}auto_{1}", (orindex > 0) ? "@" : "$", index));
                            break;
                        case SqlCondition.Less:
                            sql.AppendFormat("<{0}", string.Format("{0}auto_{1}", (orindex > 0) ? "@" : "$", index));
                            break;
                        case SqlCondition.Like:
                            sql.AppendFormat(" like {0}", string.Format("{0}auto_{1}", (orindex > 0) ? "@" : "$", index));
                            break;
                        case SqlCondition.NotEqual:
                            sql.AppendFormat("!={0}", string.Format("{0}auto_{1}", (orindex > 0) ? "@" : "$", index));
                            break;
                        case SqlCondition.EqualLess:
                            sql.AppendFormat("<={0}", string.Format("{0}auto_{1}", (orindex > 0) ? "@" : "$", index));
                            break;
                        case SqlCondition.EqualThan:
                            sql.AppendFormat(">={0}", string.Format("{0}auto_{1}", (orindex > 0) ? "@" : "$", index));
                            break;
                        case SqlCondition.Than:
                            sql.AppendFormat(">{0}", string.Format("{0}auto_{1}", (orindex > 0) ? "@" : "$", index));
                            break;
                        case SqlCondition.In:
                            sql.AppendFormat(" in {0}", string.Format("{0}auto_{1}", (orindex > 0) ? "@" : "$", index));
                            break;
                    }

                    // None, the default operator, matches no case here, so nothing is appended
                    // after the placeholder.
                    switch (item.Value.Operate)
                    {
                        case SqlOperate.Add:
                            sql.AppendFormat("+'{0}'", (orindex > 0) ? "@" : "$");
                            break;
                        case SqlOperate.And:
                            sql.AppendFormat("&'{0}'", (orindex > 0) ? "@" : "$");
                            break;
                        case SqlOperate.Divide:
                            sql.AppendFormat("/'{0}'", (orindex > 0) ? "@" : "$");
                            break;
                        case SqlOperate.Multiply:
                            sql.AppendFormat("*'{0}'", (orindex > 0) ? "@" : "$");
                            break;
                        case SqlOperate.Or:
                            sql.AppendFormat("|'{0}'", (orindex > 0) ? "@" : "$");
                            break;
                        case SqlOperate.OrXor:
                            sql.AppendFormat("^|'{0}'", (orindex > 0) ? "@" : "$");
                            break;
                        case SqlOperate.Reduce:
                            sql.AppendFormat("-'{0}'", (orindex > 0) ? "@" : "$");
                            break;
                        case SqlOperate.Xor:
                            sql.AppendFormat("^'{0}'", (orindex > 0) ? "@" : "$");
                            break;
                    }

                    // Inside an Or group, both branches store the raw value. Only items outside a
                    // group with the Like condition are wrapped as %value%; for example, abc
                    // becomes %abc%.
                    if (orindex == 1)
                    {
                        objs.Add(string.Format("auto_{0}", index), item.Value.Value);
                    }
                    else
                    {
                        if (orindex > 0)
                        {
                            objs.Add(string.Format("auto_{0}", index), item.Value.Value);
                        }
                        else
                        {
                            objs.Add(string.Format("auto_{0}", index),
                                (item.Value.Condition == SqlCondition.Like) ? "%" + item.Value.Value + "%" : item.Value.Value);
                        }
                    }

                    // Closing the group resets orindex to 0, so the joiner below switches back to
                    // " and " for the next item.
                    if (orindex > 0 && item.Value.OrLinkFlag == SqlWhereOrLink.OrEnd)
                    {
                        sql.AppendFormat(") ");
                        orindex = 0;
                    }

                    // No joiner follows the last item. The joiner is " or " while a group is open
                    // and " and " otherwise.
                    if (index < whereitems.Count)
                    {
                        sql.AppendFormat((orindex > 0) ? " or " : " and ");
                    }
                }
            }
        }
        #endregion

        #region InnerType

        /// <summary>
        /// The comparison is written between the bracketed column name and its placeholder. In is
        /// written as " in " followed by a single placeholder.
        /// </summary>
        public enum SqlCondition
        {
            Equal,//=
            NotEqual,//<>
            Like,//like
            Than,//>
            Less,//<
            EqualThan,//>=
            EqualLess,//<=
            In,//in
        }

        /// <summary>
        /// TableMapping writes these operators between the column and the placeholder in updates
        /// and inserts. The power-of-two constructor casts into this enum by number, so the member
        /// order fixes which operator each number selects.
        /// </summary>
        public enum SqlOperate
        {
            None,
            Add,//+
            Reduce,//-
            Multiply,//*
            Divide,// /
            And,//and
            Or,//or
            Xor,//xor
            OrXor,//or 与 xor合并赋值
        }

        /// <summary>
        /// Marks the first and last items of an Or group for WhereItemSqlGet. OrBegin is set to -1,
        /// and None follows as 0, which is the field's default.
        /// </summary>
        public enum SqlWhereOrLink
        {
            OrBegin = -1,//Or逻辑链连的起始标志
            None,//不是Or逻辑链连
            OrEnd = 1,//Or逻辑链连的结束标志
        }
        #endregion
    }
}
