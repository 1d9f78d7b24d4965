/*
 * Defines composite rules that join child rules into one And or Or element. A tree is built by
 * calling Add on each node, and the root's ToString renders the whole tree as a string.
 */
using System.Collections.Generic;
using System.Linq;

namespace Welrotec.SVM.Patch.Daemon.SPS {
	internal abstract class LogicRule : Rule {
		public readonly List<Rule> Children = new List<Rule>();

		protected abstract string LogicCondition { get; }

		public T Add<T>(T rule) where T : Rule {
			Children.Add(rule);
			return rule;
		}

		public override string ToString() {
			// An empty node renders as nothing, and a node with one child renders that child
			// alone, with no wrapper element.
			if (Children.Count == 0)
				return "";
			if (Children.Count == 1)
				return Children[0].ToString();
			return $"<lar:{LogicCondition}>{ string.Join("", Children.Select(c => c.ToString()))}</lar:{LogicCondition}>";
		}
	}

	class AndRule : LogicRule {
		protected override string LogicCondition {
			get { return "And"; }
		}
	}

	class OrRule : LogicRule {
		protected override string LogicCondition {
			get { return "Or"; }
		}
	}
}
