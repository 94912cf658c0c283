-- A mark on the Rift's hateful foes: Grand Cross, a part called back, a collapsing core.
return {}
