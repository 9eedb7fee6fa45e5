// Placeholder until the probe's shader lands: declares the uniform the ship probe sets (ShipProbe) and draws nothing.
shader_type spatial;
render_mode unshaded, cull_disabled, depth_draw_never, shadows_disabled;

uniform vec3 belt_center;

void fragment() {
	discard;
}
