// Placeholder until the stage art lands: declares the uniforms the stage sets (StageWorld) and draws nothing.
shader_type spatial;
render_mode unshaded, cull_disabled, depth_draw_never, shadows_disabled;

uniform vec3 center;
uniform float radius;
uniform float top;
uniform vec3 sun_dir;
uniform float sun_intensity;
uniform vec4 sun_color : source_color;
uniform float h_r;
uniform float h_m;
uniform float beta_m;

void fragment() {
	discard;
}
