/*
 * Summarises a set of selected seats into one set of action flags. Each seat-driven flag is true
 * when at least one seat in the list allows that action, so an empty list gives false for all of
 * them. canTeamReserve is the exception: seats that can join a new team are skipped, and every
 * other seat must already be team-reserved under at most one team id, compared ignoring case.
 * Several other actions are always false for a group, and isSingleTarget also reports false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelvoVex.Models;

namespace BelvoVex.Windows;

public sealed class SeatPickGroup {
	public SeatPickGroup(List<Seat> seats) {
		this.seats = seats;

		canUpdate       = seats.Any(i => i.canUpdate);
		canPowerOn      = seats.Any(i => i.canPowerOn);
		canPowerControl = seats.Any(i => i.canPowerControl);
		canStaffOpen    = seats.Any(i => i.canStaffOpen);
		isOccupied      = seats.Any(i => i.isOccupied);
		canForceEnd     = seats.Any(i => i.canForceEnd);
		canReserve      = seats.Any(i => i.canReserve);
		canMaintain     = seats.Any(i => i.canMaintain);
		canUnblock      = seats.Any(i => i.canUnblock);
		canPause        = seats.Any(i => i.canPause);
		canReleasePause = seats.Any(i => i.canReleasePause);
		canScreenUnlock = seats.Any(i => i.canScreenUnlock);

		// joiners can always reserve, the rest must all share one reservation
		canTeamReserve = seats.Where(i => !i.canJoinNewTeam).All(i => i.isTeamReserved)
			&& seats.Where(i => !i.canJoinNewTeam)
				.Select(i => i.teamId).Distinct(StringComparer.OrdinalIgnoreCase).Count() <= 1;
	}

	public List<Seat> seats { get; }

	public bool canUpdate         { get; }
	public bool canPowerOn        { get; }
	public bool canPowerControl   { get; }
	public bool canStaffOpen      { get; }
	public bool isOccupied        { get; }
	public bool canForceEnd       { get; }
	public bool canReserve        { get; }
	public bool canMaintain       { get; }
	public bool canUnblock        { get; }
	public bool canPause          { get; }
	public bool canReleasePause   { get; }
	public bool canScreenLock     => false;
	public bool canScreenUnlock   { get; }
	public bool canTeamReserve    { get; }
	public bool canLogin          => false;
	public bool canMemberLogin    => false;
	public bool canMemberReserve  => false;
	public bool canMoveSeat       => false;
	public bool hasChargeRequest  => false;
	public bool canCharge         => false;
	public bool canSellProduct    => false;
	public bool canSellCombo      => false;
	public bool canExchangeCombo  => false;
	public bool canMessage        => false;
	public bool isSingleTarget    => false;
}
