/*
 * Lists the token kinds, each fixed to an explicit integer value.
 */
using System;

using induxsoft.Engines.strMarks;

namespace beltevik.core
{
	enum typeOfpttTokens { Identifier = 0, ReservedWord = 1, Operator = 2, Expression = 3, Definer = 4, String = 5, Number = 6, Mix = 7, RegExpr = 99 };
}
