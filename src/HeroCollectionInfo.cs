/*
 * Pairs a hero's data with a base copy that starts null.
 */
using UnityEngine;

public class HeroCollectionInfo{
	public HeroData m_heroData;
	public HeroData m_baseHeroData;
	
	public HeroCollectionInfo(HeroData hero){
		m_heroData = hero;
		m_baseHeroData = null;
	}
}
