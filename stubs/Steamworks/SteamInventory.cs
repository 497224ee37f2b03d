// Stand-in for Steamworks' SteamInventory: item definitions, prices, the calling thread's user's
// inventory and the checkout, kept by the stand-in's backend (SteamStandIn).
namespace Steamworks
{
	using System;
	using System.Collections.Generic;

	/// <summary>
	/// Item definitions, prices and the inventory of the calling thread's user. Results are
	/// pending until the user's next SteamAPI.RunCallbacks.
	/// </summary>
	public static class SteamInventory
	{
		/// <summary>The definitions are loaded in the user's next RunCallbacks (never while they fail).</summary>
		public static bool LoadItemDefinitions()
		{
			lock (SteamStandIn.Sync)
			{
				var player = SteamStandIn.PlayerOf(SteamStandIn.CurrentUser);
				if (!SteamStandIn.ItemDefinitionsFail)
					SteamStandIn.AtNextRunCallbacks(SteamStandIn.CurrentUser, () => player.DefinitionsLoaded = true);

				return true;
			}
		}

		/// <summary>False (count 0) until the definitions are loaded; with ids null, only the count.</summary>
		public static bool GetItemDefinitionIDs(SteamItemDef_t[] ids, ref uint count)
		{
			lock (SteamStandIn.Sync)
			{
				if (!SteamStandIn.PlayerOf(SteamStandIn.CurrentUser).DefinitionsLoaded)
				{
					count = 0;
					return false;
				}

				var definitions = SteamStandIn.ItemDefinitions;
				if (ids != null)
				{
					count = (uint)Math.Min(Math.Min(count, ids.Length), definitions.Count);
					for (var i = 0; i < count; i++)
						ids[i] = new SteamItemDef_t(definitions[i].Id);
				}
				else
				{
					count = (uint)definitions.Count;
				}

				return true;
			}
		}

		/// <summary>A property of a loaded definition; "" for a property it does not have.</summary>
		public static bool GetItemDefinitionProperty(SteamItemDef_t def, string property, out string value, ref uint bufSize)
		{
			lock (SteamStandIn.Sync)
			{
				value = string.Empty;
				var definition = SteamStandIn.FindDefinition(def.m_SteamItemDef);
				if (definition == null || !SteamStandIn.PlayerOf(SteamStandIn.CurrentUser).DefinitionsLoaded)
					return false;

				definition.Properties.TryGetValue(property, out value);
				value = value ?? string.Empty;
				return true;
			}
		}

		/// <summary>Answers SteamInventoryRequestPricesResult_t with the currency code (an IO failure while definitions fail).</summary>
		public static SteamAPICall_t RequestPrices()
		{
			lock (SteamStandIn.Sync)
			{
				var call = SteamStandIn.NewCall();
				SteamStandIn.PostResult(SteamStandIn.CurrentUser, call, new SteamInventoryRequestPricesResult_t
				{
					m_result = EResult.k_EResultOK,
					m_rgchCurrency = SteamStandIn.Currency
				}, SteamStandIn.ItemDefinitionsFail);
				return call;
			}
		}

		public static uint GetNumItemsWithPrices()
		{
			lock (SteamStandIn.Sync)
				return (uint)SteamStandIn.ItemDefinitions.FindAll(d => d.Price > 0).Count;
		}

		/// <summary>The priced definitions with their current and base prices (the same: no sales).</summary>
		public static bool GetItemsWithPrices(SteamItemDef_t[] defs, ulong[] currentPrices, ulong[] basePrices, uint length)
		{
			lock (SteamStandIn.Sync)
			{
				var priced = SteamStandIn.ItemDefinitions.FindAll(d => d.Price > 0);
				for (var i = 0; i < length && i < priced.Count; i++)
				{
					defs[i] = new SteamItemDef_t(priced[i].Id);
					currentPrices[i] = priced[i].Price;
					basePrices[i] = priced[i].Price;
				}

				return true;
			}
		}

		public static bool GetAllItems(out SteamInventoryResult_t result)
		{
			lock (SteamStandIn.Sync)
			{
				var user = SteamStandIn.CurrentUser;
				result = SteamStandIn.NewInventoryResult(user, EResult.k_EResultOK, SteamStandIn.PlayerOf(user).Items);
				return true;
			}
		}

		/// <summary>Grants one item of a definition that has a "promo" property; fails for others.</summary>
		public static bool AddPromoItem(out SteamInventoryResult_t result, SteamItemDef_t def)
		{
			lock (SteamStandIn.Sync)
			{
				var user = SteamStandIn.CurrentUser;
				var definition = SteamStandIn.FindDefinition(def.m_SteamItemDef);
				string promo;
				if (definition == null || !definition.Properties.TryGetValue("promo", out promo) || promo.Length == 0)
				{
					result = SteamStandIn.NewInventoryResult(user, EResult.k_EResultFail, new SteamStandIn.InventoryItem[0]);
					return true;
				}

				var stack = SteamStandIn.Grant(user, def.m_SteamItemDef, 1);
				result = SteamStandIn.NewInventoryResult(user, EResult.k_EResultOK, new[] { stack });
				return true;
			}
		}

		/// <summary>Takes quantity from one of the user's stacks; fails if the stack is not the user's or holds less.</summary>
		public static bool ConsumeItem(out SteamInventoryResult_t result, SteamItemInstanceID_t item, uint quantity)
		{
			lock (SteamStandIn.Sync)
			{
				var user = SteamStandIn.CurrentUser;
				var items = SteamStandIn.PlayerOf(user).Items;
				var stack = items.Find(i => i.Id == item.m_SteamItemInstanceID);
				if (stack == null || quantity == 0 || stack.Quantity < quantity)
				{
					result = SteamStandIn.NewInventoryResult(user, EResult.k_EResultFail, new SteamStandIn.InventoryItem[0]);
					return true;
				}

				Take(items, stack, (int)quantity);
				result = SteamStandIn.NewInventoryResult(user, EResult.k_EResultOK, new[] { stack });
				return true;
			}
		}

		/// <summary>
		/// Makes one kind of item from the user's stacks. The destroyed items must be exactly the
		/// generated item's "exchange" recipe ("def x amount" entries, separated by ';', all of
		/// them needed) times the quantity made, and the stacks must hold them; else it fails and
		/// nothing changes.
		/// </summary>
		public static bool ExchangeItems(out SteamInventoryResult_t result, SteamItemDef_t[] generate, uint[] generateQty, uint generateLen,
			SteamItemInstanceID_t[] destroy, uint[] destroyQty, uint destroyLen)
		{
			lock (SteamStandIn.Sync)
			{
				var user = SteamStandIn.CurrentUser;
				var items = SteamStandIn.PlayerOf(user).Items;
				var made = generateLen == 1 ? SteamStandIn.FindDefinition(generate[0].m_SteamItemDef) : null;

				// What the recipe needs, per definition, against what is offered, per stack.
				var needed = new Dictionary<int, long>();
				string exchange = null;
				if (made != null && made.Properties.TryGetValue("exchange", out exchange))
				{
					foreach (var part in exchange.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
					{
						var pair = part.Split('x');
						var def = int.Parse(pair[0]);
						needed.TryGetValue(def, out var sum);
						needed[def] = sum + long.Parse(pair[1]) * generateQty[0];
					}
				}

				var offered = new Dictionary<SteamStandIn.InventoryItem, int>();
				var valid = needed.Count > 0;
				for (var i = 0; i < destroyLen && valid; i++)
				{
					var stack = items.Find(s => s.Id == destroy[i].m_SteamItemInstanceID);
					valid = stack != null && needed.ContainsKey(stack.Def);
					if (valid)
					{
						offered.TryGetValue(stack, out var sum);
						offered[stack] = sum + (int)destroyQty[i];
						needed[stack.Def] -= destroyQty[i];
						valid = offered[stack] <= stack.Quantity;
					}
				}

				foreach (var rest in needed.Values)
					valid = valid && rest == 0;

				if (!valid)
				{
					result = SteamStandIn.NewInventoryResult(user, EResult.k_EResultFail, new SteamStandIn.InventoryItem[0]);
					return true;
				}

				var changed = new List<SteamStandIn.InventoryItem>(offered.Keys);
				foreach (var pair in offered)
					Take(items, pair.Key, pair.Value);

				changed.Add(SteamStandIn.Grant(user, made.Id, (int)generateQty[0]));
				result = SteamStandIn.NewInventoryResult(user, EResult.k_EResultOK, changed);
				return true;
			}
		}

		/// <summary>k_EResultPending until the user's next RunCallbacks after the call, then its result.</summary>
		public static EResult GetResultStatus(SteamInventoryResult_t result)
		{
			lock (SteamStandIn.Sync)
			{
				SteamStandIn.InventoryResult found;
				if (!SteamStandIn.InventoryResults.TryGetValue(result.m_SteamInventoryResult, out found))
					return EResult.k_EResultFail;

				return found.Ready ? found.Result : EResult.k_EResultPending;
			}
		}

		public static void DestroyResult(SteamInventoryResult_t result)
		{
			lock (SteamStandIn.Sync)
				SteamStandIn.InventoryResults.Remove(result.m_SteamInventoryResult);
		}

		/// <summary>The items of a ready, successful result; with items null, only the count.</summary>
		public static bool GetResultItems(SteamInventoryResult_t result, SteamItemDetails_t[] items, ref uint count)
		{
			lock (SteamStandIn.Sync)
			{
				SteamStandIn.InventoryResult found;
				if (!SteamStandIn.InventoryResults.TryGetValue(result.m_SteamInventoryResult, out found)
					|| !found.Ready || found.Result != EResult.k_EResultOK)
				{
					return false;
				}

				if (items != null)
				{
					count = (uint)Math.Min(Math.Min(count, items.Length), found.Items.Length);
					Array.Copy(found.Items, items, count);
				}
				else
				{
					count = (uint)found.Items.Length;
				}

				return true;
			}
		}

		/// <summary>
		/// Starts a checkout of priced definitions and answers SteamInventoryStartPurchaseResult_t
		/// with the order, which stays unpaid until SteamStandIn.PayOrder.
		/// </summary>
		public static SteamAPICall_t StartPurchase(SteamItemDef_t[] defs, uint[] quantities, uint length)
		{
			lock (SteamStandIn.Sync)
			{
				var user = SteamStandIn.CurrentUser;
				var call = SteamStandIn.NewCall();
				var priced = length > 0;
				for (var i = 0; i < length; i++)
				{
					var definition = SteamStandIn.FindDefinition(defs[i].m_SteamItemDef);
					priced = priced && definition != null && definition.Price > 0;
				}

				if (!priced)
				{
					SteamStandIn.PostResult(user, call, new SteamInventoryStartPurchaseResult_t { m_result = EResult.k_EResultFail });
					return call;
				}

				var order = new SteamStandIn.Order { User = user, Defs = new SteamItemDef_t[length], Quantities = new uint[length] };
				Array.Copy(defs, order.Defs, length);
				Array.Copy(quantities, order.Quantities, length);
				var orderId = SteamStandIn.NewHandle();
				SteamStandIn.Orders.Add(orderId, order);
				SteamStandIn.PlayerOf(user).LastOrder = orderId;
				SteamStandIn.PostResult(user, call, new SteamInventoryStartPurchaseResult_t { m_result = EResult.k_EResultOK, m_ulOrderID = orderId });
				return call;
			}
		}

		/// <summary>Takes a quantity from a stack; an emptied stack leaves the inventory.</summary>
		static void Take(List<SteamStandIn.InventoryItem> items, SteamStandIn.InventoryItem stack, int quantity)
		{
			stack.Quantity -= quantity;
			if (stack.Quantity == 0)
				items.Remove(stack);
		}
	}
}
