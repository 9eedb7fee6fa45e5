// Placeholder until the stage art lands: declares the uniforms the stage sets (GalaxyRenderer) and draws nothing.
shader_type spatial;
render_mode unshaded, cull_disabled, depth_draw_never, shadows_disabled;

uniform float fade_from_ly;
uniform float fade_to_ly;
uniform float width_px;
uniform vec3 cam_ly;
uniform vec3 focus_ly;
uniform float alpha;
uniform float px_scale;

void fragment() {
	discard;
}
